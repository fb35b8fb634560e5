using System;
using MelleRix.Core.Enums;
using MelleRix.Core.Rules;

namespace MelleRix.Core.Personalization
{
    /// <summary>
    /// Đại diện cho Hồ sơ Kiểu chữ
    /// </summary>
    public class TypographyProfile
    {
        // ===== FONT SIZE PROPERTIES =====
        private float _sizeQuocHieu = 12f;
        private float _sizeTieuNgu = 13f;
        private float _sizeCoQuan = 13f;
        private float _sizeSoKyHieu = 13f;
        private float _sizeDiaDanh = 14f;
        private float _sizeTenLoai = 14f;
        private float _sizeTrichYeu = 14f;
        private float _sizeTrichYeuCongVan = 12f;
        private float _sizeThanBai = 14f;
        private float _sizeNoiNhan = 11f;
        private float _sizeChuKy = 14f;

        /// <summary>
        /// Cỡ chữ Quốc hiệu (Cộng hòa xã hội chủ nghĩa Việt Nam)
        /// </summary>
        public float SizeQuocHieu
        {
            get => _sizeQuocHieu;
            // Math.Round without a MidpointRounding argument uses round-half-to-even, so 12.5
            // becomes 12 and 13.5 becomes 14. No range check is made here; negative, zero or NaN
            // values are stored as rounded. Range limits apply only through ValidateAndClamp. All
            // size setters below follow the same rule.
            set => _sizeQuocHieu = (float)Math.Round(value);
        }

        /// <summary>
        /// Cỡ chữ Tiêu ngữ (Độc lập - Tự do - Hạnh phúc)
        /// </summary>
        public float SizeTieuNgu
        {
            get => _sizeTieuNgu;
            set => _sizeTieuNgu = (float)Math.Round(value);
        }

        /// <summary>
        /// Cỡ chữ Cơ quan ban hành
        /// </summary>
        public float SizeCoQuan
        {
            get => _sizeCoQuan;
            set => _sizeCoQuan = (float)Math.Round(value);
        }

        /// <summary>
        /// Cỡ chữ Số ký hiệu văn bản
        /// </summary>
        public float SizeSoKyHieu
        {
            get => _sizeSoKyHieu;
            set => _sizeSoKyHieu = (float)Math.Round(value);
        }

        /// <summary>
        /// Cỡ chữ Địa danh
        /// </summary>
        public float SizeDiaDanh
        {
            get => _sizeDiaDanh;
            set => _sizeDiaDanh = (float)Math.Round(value);
        }

        /// <summary>
        /// Cỡ chữ Tên loại văn bản (NGHỊ QUYẾT, QUYẾT ĐỊNH, v.v.)
        /// </summary>
        public float SizeTenLoai
        {
            get => _sizeTenLoai;
            set => _sizeTenLoai = (float)Math.Round(value);
        }

        /// <summary>
        /// Cỡ chữ Trích yếu nội dung văn bản
        /// </summary>
        public float SizeTrichYeu
        {
            get => _sizeTrichYeu;
            set => _sizeTrichYeu = (float)Math.Round(value);
        }

        /// <summary>
        /// Cỡ chữ Trích yếu nội dung công văn
        /// </summary>
        public float SizeTrichYeuCongVan
        {
            get => _sizeTrichYeuCongVan;
            set => _sizeTrichYeuCongVan = (float)Math.Round(value);
        }

        /// <summary>
        /// Cỡ chữ Thân bài
        /// </summary>
        public float SizeThanBai
        {
            get => _sizeThanBai;
            set => _sizeThanBai = (float)Math.Round(value);
        }

        /// <summary>
        /// Cỡ chữ Nơi nhận
        /// </summary>
        public float SizeNoiNhan
        {
            get => _sizeNoiNhan;
            set => _sizeNoiNhan = (float)Math.Round(value);
        }

        /// <summary>
        /// Cỡ chữ Chữ ký
        /// </summary>
        public float SizeChuKy
        {
            get => _sizeChuKy;
            set => _sizeChuKy = (float)Math.Round(value);
        }

        // ===== FORMAT PROPERTIES (Bold/Italic) =====

        /// <summary>
        /// Quốc hiệu in đậm
        /// </summary>
        public bool BoldQuocHieu { get; set; }

        /// <summary>
        /// Quốc hiệu in nghiêng
        /// </summary>
        public bool ItalicQuocHieu { get; set; }

        /// <summary>
        /// Tiêu ngữ in đậm
        /// </summary>
        public bool BoldTieuNgu { get; set; }

        /// <summary>
        /// Tiêu ngữ in nghiêng
        /// </summary>
        public bool ItalicTieuNgu { get; set; }

        /// <summary>
        /// Cơ quan ban hành in đậm
        /// </summary>
        public bool BoldCoQuan { get; set; }

        /// <summary>
        /// Cơ quan ban hành in nghiêng
        /// </summary>
        public bool ItalicCoQuan { get; set; }

        /// <summary>
        /// Số ký hiệu in đậm
        /// </summary>
        public bool BoldSoKyHieu { get; set; }

        /// <summary>
        /// Số ký hiệu in nghiêng
        /// </summary>
        public bool ItalicSoKyHieu { get; set; }

        /// <summary>
        /// Địa danh in đậm
        /// </summary>
        public bool BoldDiaDanh { get; set; }

        /// <summary>
        /// Địa danh in nghiêng
        /// </summary>
        public bool ItalicDiaDanh { get; set; }

        /// <summary>
        /// Tên loại văn bản in đậm
        /// </summary>
        public bool BoldTenLoai { get; set; }

        /// <summary>
        /// Tên loại văn bản in nghiêng
        /// </summary>
        public bool ItalicTenLoai { get; set; }

        /// <summary>
        /// Trích yếu nội dung văn bản in đậm
        /// </summary>
        public bool BoldTrichYeu { get; set; }

        /// <summary>
        /// Trích yếu nội dung văn bản in nghiêng
        /// </summary>
        public bool ItalicTrichYeu { get; set; }

        /// <summary>
        /// Trích yếu nội dung công văn in đậm
        /// </summary>
        public bool BoldTrichYeuCongVan { get; set; }

        /// <summary>
        /// Trích yếu nội dung công văn in nghiêng
        /// </summary>
        public bool ItalicTrichYeuCongVan { get; set; }

        /// <summary>
        /// Thân bài in đậm
        /// </summary>
        public bool BoldThanBai { get; set; }

        /// <summary>
        /// Thân bài in nghiêng
        /// </summary>
        public bool ItalicThanBai { get; set; }

        /// <summary>
        /// Nơi nhận in đậm
        /// </summary>
        public bool BoldNoiNhan { get; set; }

        /// <summary>
        /// Nơi nhận in nghiêng
        /// </summary>
        public bool ItalicNoiNhan { get; set; }

        /// <summary>
        /// Chữ ký in đậm
        /// </summary>
        public bool BoldChuKy { get; set; }

        /// <summary>
        /// Chữ ký in nghiêng
        /// </summary>
        public bool ItalicChuKy { get; set; }

        /// <summary>
        /// Áp dụng bộ cỡ chữ phần đầu trang (bộ lớn hoặc bộ nhỏ).
        /// </summary>
        public void ApplyHeaderSizeSet(bool large)
        {
            // The large set is 13/14/14 and the small set is 12/13/13. Only these three header
            // sizes change; the issuing agency and other parts keep their values.
            SizeQuocHieu = large ? 13 : 12;
            SizeTieuNgu = large ? 14 : 13;
            SizeDiaDanh = large ? 14 : 13;
        }

        /// <summary>
        /// Migration tương thích dữ liệu cũ: nếu phát hiện bộ header nhỏ cũ thì nâng lên bộ mới.
        /// </summary>
        public bool MigrateLegacyHeaderSizes()
        {
            // Exact float equality is reliable here because every size setter rounds to a whole
            // number. The legacy pattern 12/13/14 does not match the current small set (12/13/13),
            // so a profile deliberately set to the small set is never upgraded. After an upgrade
            // the values are 13/14/14, so a second call returns false and the migration runs at
            // most once per profile.
            if (SizeQuocHieu == 12f && SizeTieuNgu == 13f && SizeDiaDanh == 14f)
            {
                // This also moves SizeDiaDanh from 14 to 14, so only SizeQuocHieu and SizeTieuNgu
                // actually change, from 12/13 to 13/14.
                ApplyHeaderSizeSet(true);
                // The return is true only when sizes were changed, so callers can tell whether the
                // profile needs saving again.
                return true;
            }
            return false;
        }
        /// <summary>
        /// Khởi tạo TypographyProfile mặc định
        /// </summary>
        public TypographyProfile()
        {
            // ===== FONT SIZES (in points) =====
            SizeQuocHieu = 13;
            // These constructor values override the field initializers. For example, SizeQuocHieu
            // starts at 12 in its field but a new profile reports 13. These values match
            // CreateND30Default, so the defaults and that preset must be kept in step.
            SizeTieuNgu = 14;
            SizeCoQuan = 13;
            SizeSoKyHieu = 13;
            SizeDiaDanh = 14;
            SizeTenLoai = 14;
            SizeTrichYeu = 14;
            SizeTrichYeuCongVan = 12;
            SizeThanBai = 14;
            SizeNoiNhan = 11;
            SizeChuKy = 14;

            // ===== BOLD SETTINGS =====
            BoldQuocHieu = true;
            ItalicQuocHieu = false;

            BoldTieuNgu = true;
            ItalicTieuNgu = false;

            BoldCoQuan = true;
            ItalicCoQuan = false;

            BoldSoKyHieu = false;
            ItalicSoKyHieu = false;

            BoldDiaDanh = false;
            ItalicDiaDanh = true;

            BoldTenLoai = true;
            ItalicTenLoai = false;

            BoldTrichYeu = true;
            ItalicTrichYeu = false;

            BoldTrichYeuCongVan = false;
            ItalicTrichYeuCongVan = false;

            BoldThanBai = false;
            ItalicThanBai = false;

            BoldNoiNhan = false;
            ItalicNoiNhan = false;

            BoldChuKy = true;
            ItalicChuKy = false;
        }

        /// <summary>
        /// Clone hồ sơ để tránh lỗi reference shared.
        /// </summary>
        public TypographyProfile Clone()
        {
            // The object initializer runs after the constructor, so every listed property
            // overwrites the constructor default. Any property added to the class must also be
            // added here, or the copy silently gets the constructor default instead. Values pass
            // through the rounding setters, which leave already whole sizes unchanged.
            return new TypographyProfile
            {
                SizeQuocHieu = this.SizeQuocHieu,
                SizeTieuNgu = this.SizeTieuNgu,
                SizeCoQuan = this.SizeCoQuan,
                SizeSoKyHieu = this.SizeSoKyHieu,
                SizeDiaDanh = this.SizeDiaDanh,
                SizeTenLoai = this.SizeTenLoai,
                SizeTrichYeu = this.SizeTrichYeu,
                SizeTrichYeuCongVan = this.SizeTrichYeuCongVan,
                SizeThanBai = this.SizeThanBai,
                SizeNoiNhan = this.SizeNoiNhan,
                SizeChuKy = this.SizeChuKy,
                BoldQuocHieu = this.BoldQuocHieu,
                ItalicQuocHieu = this.ItalicQuocHieu,
                BoldTieuNgu = this.BoldTieuNgu,
                ItalicTieuNgu = this.ItalicTieuNgu,
                BoldCoQuan = this.BoldCoQuan,
                ItalicCoQuan = this.ItalicCoQuan,
                BoldSoKyHieu = this.BoldSoKyHieu,
                ItalicSoKyHieu = this.ItalicSoKyHieu,
                BoldDiaDanh = this.BoldDiaDanh,
                ItalicDiaDanh = this.ItalicDiaDanh,
                BoldTenLoai = this.BoldTenLoai,
                ItalicTenLoai = this.ItalicTenLoai,
                BoldTrichYeu = this.BoldTrichYeu,
                ItalicTrichYeu = this.ItalicTrichYeu,
                BoldTrichYeuCongVan = this.BoldTrichYeuCongVan,
                ItalicTrichYeuCongVan = this.ItalicTrichYeuCongVan,
                BoldThanBai = this.BoldThanBai,
                ItalicThanBai = this.ItalicThanBai,
                BoldNoiNhan = this.BoldNoiNhan,
                ItalicNoiNhan = this.ItalicNoiNhan,
                BoldChuKy = this.BoldChuKy,
                ItalicChuKy = this.ItalicChuKy
            };
        }
        /// <summary>
        /// Validate and clamp font sizes to the active rule pack's legal range.
        /// </summary>
        public void ValidateAndClamp(RulePackType rulePack)
        {
            // The HD05_VPTW and HD29_TWDTN rule packs check SizeQuocHieu against the PartyHeader
            // role. SizeTieuNgu is left unclamped for these packs, so whatever value it holds is
            // kept as is.
            if (rulePack == RulePackType.HD05_VPTW || rulePack == RulePackType.HD29_TWDTN)
            {
                // The clamped result is assigned through the property setter, so it is rounded
                // again even if the range check returned a fractional value.
                SizeQuocHieu = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.PartyHeader, SizeQuocHieu);
            }
            else
            {
                SizeQuocHieu = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.NationalHeader, SizeQuocHieu);
                SizeTieuNgu = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.Motto, SizeTieuNgu);
            }

            // The parts from here on are clamped the same way for every rule pack. SizeDiaDanh is
            // checked against the DocumentDate role.
            SizeCoQuan = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.IssuingAgency, SizeCoQuan);
            SizeSoKyHieu = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.DocumentNumber, SizeSoKyHieu);
            SizeDiaDanh = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.DocumentDate, SizeDiaDanh);
            SizeTenLoai = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.DocumentType, SizeTenLoai);
            SizeTrichYeu = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.SubjectExcerpt, SizeTrichYeu);
            SizeTrichYeuCongVan = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.DispatchSubject, SizeTrichYeuCongVan);
            SizeThanBai = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.BodyText, SizeThanBai);
            SizeNoiNhan = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.RecipientItem, SizeNoiNhan);
            SizeChuKy = LegalFontSizeStandards.EnsureLegalInteger(rulePack, SemanticRole.SignerName, SizeChuKy);
        }

        /// <summary>
        /// Factory method: Tạo TypographyProfile theo chuẩn ND 30/2020
        /// </summary>
        public static TypographyProfile CreateND30Default()
        {
            // This preset gives the same result as calling the constructor. It lists every value
            // explicitly so the preset stays fixed even if the constructor defaults change.
            return new TypographyProfile
            {
                // Quốc hiệu: 13pt Bold
                SizeQuocHieu = 13,
                BoldQuocHieu = true,
                ItalicQuocHieu = false,

                // Tiêu ngữ: 14pt Bold
                SizeTieuNgu = 14,
                BoldTieuNgu = true,
                ItalicTieuNgu = false,

                SizeCoQuan = 13,
                BoldCoQuan = true,
                ItalicCoQuan = false,

                SizeSoKyHieu = 13,
                BoldSoKyHieu = false,
                ItalicSoKyHieu = false,

                SizeDiaDanh = 14,
                BoldDiaDanh = false,
                ItalicDiaDanh = true,

                SizeTenLoai = 14,
                BoldTenLoai = true,
                ItalicTenLoai = false,

                SizeTrichYeu = 14,
                BoldTrichYeu = true,
                ItalicTrichYeu = false,

                SizeTrichYeuCongVan = 12,
                BoldTrichYeuCongVan = false,
                ItalicTrichYeuCongVan = false,

                SizeThanBai = 14,
                BoldThanBai = false,
                ItalicThanBai = false,

                SizeNoiNhan = 11,
                BoldNoiNhan = false,
                ItalicNoiNhan = false,

                SizeChuKy = 14,
                BoldChuKy = true,
                ItalicChuKy = false
            };
        }

        /// <summary>
        /// Tạo Profile theo thể thức HD05
        /// </summary>
        public static TypographyProfile CreateHD05Default()
        {
            // Compared with the ND30 preset, this preset uses larger header, agency, number,
            // document-type and recipient sizes. It also sets ItalicTrichYeuCongVan to true.
            return new TypographyProfile
            {
                SizeQuocHieu = 15,
                SizeTieuNgu = 14,
                SizeCoQuan = 14,
                SizeSoKyHieu = 14,
                SizeDiaDanh = 14,
                SizeTenLoai = 15,
                SizeTrichYeu = 14,
                SizeTrichYeuCongVan = 12,
                SizeThanBai = 14,
                SizeNoiNhan = 12,
                SizeChuKy = 14,

                BoldQuocHieu = true,
                ItalicQuocHieu = false,
                BoldTieuNgu = true,
                ItalicTieuNgu = false,
                BoldCoQuan = true,
                ItalicCoQuan = false,
                BoldSoKyHieu = false,
                ItalicSoKyHieu = false,
                BoldDiaDanh = false,
                ItalicDiaDanh = true,
                BoldTenLoai = true,
                ItalicTenLoai = false,
                BoldTrichYeu = true,
                ItalicTrichYeu = false,
                BoldTrichYeuCongVan = false,
                ItalicTrichYeuCongVan = true,
                BoldThanBai = false,
                ItalicThanBai = false,
                BoldNoiNhan = false,
                ItalicNoiNhan = false,
                BoldChuKy = true,
                ItalicChuKy = false
            };
        }

        /// <summary>
        /// Tạo Profile theo hướng dẫn Thông tư 68
        /// </summary>
        public static TypographyProfile CreateTT68Default()
        {
            // Compared with the ND30 preset, only SizeTieuNgu and SizeDiaDanh differ, both set to
            // 13. Neither matches the large or small header set, and MigrateLegacyHeaderSizes
            // leaves this preset unchanged.
            return new TypographyProfile
            {
                SizeQuocHieu = 13,
                SizeTieuNgu = 13,
                SizeCoQuan = 13,
                SizeSoKyHieu = 13,
                SizeDiaDanh = 13,
                SizeTenLoai = 14,
                SizeTrichYeu = 14,
                SizeTrichYeuCongVan = 12,
                SizeThanBai = 14,
                SizeNoiNhan = 11,
                SizeChuKy = 14,

                BoldQuocHieu = true,
                ItalicQuocHieu = false,
                BoldTieuNgu = true,
                ItalicTieuNgu = false,
                BoldCoQuan = true,
                ItalicCoQuan = false,
                BoldSoKyHieu = false,
                ItalicSoKyHieu = false,
                BoldDiaDanh = false,
                ItalicDiaDanh = true,
                BoldTenLoai = true,
                ItalicTenLoai = false,
                BoldTrichYeu = true,
                ItalicTrichYeu = false,
                BoldTrichYeuCongVan = false,
                ItalicTrichYeuCongVan = false,
                BoldThanBai = false,
                ItalicThanBai = false,
                BoldNoiNhan = false,
                ItalicNoiNhan = false,
                BoldChuKy = true,
                ItalicChuKy = false
            };
        }

        /// <summary>
        /// Tạo Profile theo hướng dẫn mẫu chuẩn TƯ Đoàn Thanh niên Hồ Chí Minh - HD 29
        /// </summary>
        public static TypographyProfile CreateHD29Default()
        {
            // Like the HD05 preset, this one sets ItalicTrichYeuCongVan to true. SizeTenLoai is
            // 16, the largest size in any preset, and SizeDiaDanh is 13. Because ValidateAndClamp
            // does not touch SizeTieuNgu for HD29_TWDTN, the 14 set here is kept as is.
            return new TypographyProfile
            {
                SizeQuocHieu = 15,
                SizeTieuNgu = 14,
                SizeCoQuan = 14,
                SizeSoKyHieu = 14,
                SizeDiaDanh = 13,
                SizeTenLoai = 16,
                SizeTrichYeu = 14,
                SizeTrichYeuCongVan = 12,
                SizeThanBai = 14,
                SizeNoiNhan = 11,
                SizeChuKy = 14,

                BoldQuocHieu = true,
                ItalicQuocHieu = false,
                BoldTieuNgu = true,
                ItalicTieuNgu = false,
                BoldCoQuan = true,
                ItalicCoQuan = false,
                BoldSoKyHieu = false,
                ItalicSoKyHieu = false,
                BoldDiaDanh = false,
                ItalicDiaDanh = true,
                BoldTenLoai = true,
                ItalicTenLoai = false,
                BoldTrichYeu = true,
                ItalicTrichYeu = false,
                BoldTrichYeuCongVan = false,
                ItalicTrichYeuCongVan = true,
                BoldThanBai = false,
                ItalicThanBai = false,
                BoldNoiNhan = false,
                ItalicNoiNhan = false,
                BoldChuKy = true,
                ItalicChuKy = false
            };
        }
    }
}
