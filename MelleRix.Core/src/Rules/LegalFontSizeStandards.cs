/*
 * Looks up the permitted font sizes for each semantic role of a formal document under one of four
 * rule packs, stored as four static tables keyed by SemanticRole. GetLegalRange picks a table from
 * the rule pack and then the role's entry. EnsureLegalInteger builds on it to bring a candidate
 * size into that range. Two further lookups give ranges for table text and page numbers, which
 * have no per-role entry and are chosen by rule pack alone. All tables are built once during
 * static initialization and are only read afterwards.
 */
using System.Collections.Generic;
using MelleRix.Core.Enums;

namespace MelleRix.Core.Rules
{
    /// <summary>
    /// Stateless lookup class: every member is static and the dictionaries below are never modified
    /// after construction. Callers share one set of range objects per table entry, while fallback
    /// ranges are created fresh on each call.
    /// </summary>
    public static class LegalFontSizeStandards
    {
        /// <summary>
        /// Default table, used for the ND30-style pack and for any rule pack value not matched
        /// explicitly in GetLegalRange. In each entry the third number falls within the first two,
        /// and the text repeats the allowed sizes (e.g. (12, 13, 12) reads "cỡ 12-13"). Keys are
        /// added through collection-initializer Add calls, so listing a role twice throws during
        /// static initialization and leaves the whole class unusable. This table has no
        /// PartyHeader, DraftIndicator, SignRankName or CopyElectronic entry; those roles get the
        /// generic fallback in GetLegalRange.
        /// </summary>
        private static readonly Dictionary<SemanticRole, LegalFontSizeRange> ND30Ranges =
            new Dictionary<SemanticRole, LegalFontSizeRange>
        {
            { SemanticRole.NationalHeader, new LegalFontSizeRange(12, 13, 12, "Quốc hiệu NĐ 30: cỡ 12-13, đứng đậm") },
            { SemanticRole.Motto, new LegalFontSizeRange(13, 14, 13, "Tiêu ngữ NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.SuperiorAgency, new LegalFontSizeRange(12, 13, 13, "Cơ quan cấp trên NĐ 30: cỡ 12-13, đứng thường") },
            { SemanticRole.IssuingAgency, new LegalFontSizeRange(12, 13, 13, "Cơ quan ban hành NĐ 30: cỡ 12-13, đứng đậm") },
            { SemanticRole.DocumentNumber, new LegalFontSizeRange(13, 13, 13, "Số ký hiệu NĐ 30: cỡ 13, đứng thường") },
            { SemanticRole.DocumentDate, new LegalFontSizeRange(13, 14, 14, "Địa danh ngày tháng NĐ 30: cỡ 13-14, nghiêng") },
            { SemanticRole.DocumentType, new LegalFontSizeRange(13, 14, 14, "Tên loại văn bản NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.SubjectExcerpt, new LegalFontSizeRange(13, 14, 14, "Trích yếu văn bản NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.DispatchSubject, new LegalFontSizeRange(12, 13, 12, "Trích yếu công văn NĐ 30: cỡ 12-13, đứng thường") },
            { SemanticRole.LegalGround, new LegalFontSizeRange(13, 14, 14, "Căn cứ pháp lý NĐ 30: cỡ 13-14, nghiêng") },
            { SemanticRole.BodyText, new LegalFontSizeRange(13, 14, 14, "Nội dung văn bản NĐ 30: cỡ 13-14, đứng thường") },
            { SemanticRole.PartHeader, new LegalFontSizeRange(13, 14, 14, "Phần NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.ChapterHeader, new LegalFontSizeRange(13, 14, 14, "Chương NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.SectionHeader, new LegalFontSizeRange(13, 14, 14, "Mục NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.ArticleTitle, new LegalFontSizeRange(13, 14, 14, "Điều NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.ClauseText, new LegalFontSizeRange(13, 14, 14, "Khoản NĐ 30: cỡ 13-14, đứng") },
            { SemanticRole.PointText, new LegalFontSizeRange(13, 14, 14, "Điểm NĐ 30: cỡ 13-14, đứng") },
            { SemanticRole.SignAuthority, new LegalFontSizeRange(13, 14, 14, "Quyền hạn ký NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.SignTitle, new LegalFontSizeRange(13, 14, 14, "Chức vụ người ký NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.SignerName, new LegalFontSizeRange(13, 14, 14, "Họ tên người ký NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.DirectRecipient, new LegalFontSizeRange(13, 14, 14, "Kính gửi công văn NĐ 30: cỡ 13-14, đứng") },
            { SemanticRole.RecipientHeader, new LegalFontSizeRange(12, 12, 12, "Từ 'Nơi nhận:' NĐ 30: cỡ 12, nghiêng đậm") },
            { SemanticRole.RecipientItem, new LegalFontSizeRange(11, 11, 11, "Danh mục nơi nhận NĐ 30: cỡ 11, đứng thường") },
            { SemanticRole.UrgencyIndicator, new LegalFontSizeRange(13, 14, 13, "Độ khẩn NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.SecurityIndicator, new LegalFontSizeRange(13, 14, 14, "Chữ chỉ mức độ mật: mặc định ứng dụng 14; mẫu dấu theo pháp luật bảo mật riêng") },
            { SemanticRole.CirculationScope, new LegalFontSizeRange(13, 14, 13, "Phạm vi lưu hành NĐ 30: cỡ 13-14, đứng đậm") },
            { SemanticRole.CreatorSymbol, new LegalFontSizeRange(11, 11, 11, "Ký hiệu người soạn thảo NĐ 30: cỡ 11, đứng") },
            { SemanticRole.ContactInfo, new LegalFontSizeRange(11, 12, 11, "Thông tin liên hệ NĐ 30: cỡ 11-12, đứng") },
        };

        /// <summary>
        /// Table for RulePackType.HD05_VPTW. Its sizes sit about one point above the default table
        /// (body 14-15 instead of 13-14, document type 15-16), and many roles have a single fixed
        /// size where min equals max. It has PartyHeader and DraftIndicator, but no NationalHeader,
        /// Motto, SignRankName or CopyElectronic. A NationalHeader lookup under this pack therefore
        /// returns the generic 13-14 fallback, not the default table's 12-13.
        /// </summary>
        private static readonly Dictionary<SemanticRole, LegalFontSizeRange> HD05Ranges =
            new Dictionary<SemanticRole, LegalFontSizeRange>
        {
            { SemanticRole.PartyHeader, new LegalFontSizeRange(15, 15, 15, "Đảng hiệu HĐ 05: cỡ 15, đứng đậm") },
            { SemanticRole.SuperiorAgency, new LegalFontSizeRange(14, 14, 14, "Cơ quan cấp trên HĐ 05: cỡ 14, đứng thường") },
            { SemanticRole.IssuingAgency, new LegalFontSizeRange(14, 14, 14, "Cơ quan ban hành HĐ 05: cỡ 14, đứng đậm") },
            { SemanticRole.DocumentNumber, new LegalFontSizeRange(14, 14, 14, "Số ký hiệu HĐ 05: cỡ 14, đứng thường") },
            { SemanticRole.DocumentDate, new LegalFontSizeRange(14, 14, 14, "Địa danh ngày tháng HĐ 05: cỡ 14, nghiêng") },
            { SemanticRole.DocumentType, new LegalFontSizeRange(15, 16, 15, "Tên loại văn bản HĐ 05: cỡ 15-16, đứng đậm") },
            { SemanticRole.SubjectExcerpt, new LegalFontSizeRange(14, 15, 14, "Trích yếu văn bản HĐ 05: cỡ 14-15, đứng đậm") },
            { SemanticRole.DispatchSubject, new LegalFontSizeRange(12, 12, 12, "Trích yếu công văn HĐ 05: cỡ 12, nghiêng") },
            { SemanticRole.LegalGround, new LegalFontSizeRange(14, 15, 14, "Căn cứ HĐ 05: theo nội dung 14-15; không bắt buộc nghiêng") },
            { SemanticRole.BodyText, new LegalFontSizeRange(14, 15, 14, "Nội dung văn bản HĐ 05: cỡ 14-15, đứng thường") },
            { SemanticRole.PartHeader, new LegalFontSizeRange(14, 15, 14, "Phần HĐ 05: cỡ 14-15, đứng đậm") },
            { SemanticRole.ChapterHeader, new LegalFontSizeRange(14, 15, 14, "Chương HĐ 05: cỡ 14-15, đứng đậm") },
            { SemanticRole.SectionHeader, new LegalFontSizeRange(14, 15, 14, "Mục HĐ 05: cỡ 14-15, đứng đậm") },
            { SemanticRole.ArticleTitle, new LegalFontSizeRange(14, 15, 14, "Điều HĐ 05: cỡ 14-15, đứng đậm") },
            { SemanticRole.ClauseText, new LegalFontSizeRange(14, 15, 14, "Khoản HĐ 05: cỡ 14-15, đứng") },
            { SemanticRole.PointText, new LegalFontSizeRange(14, 15, 14, "Điểm HĐ 05: cỡ 14-15, đứng") },
            { SemanticRole.SignAuthority, new LegalFontSizeRange(14, 14, 14, "Quyền hạn ký HĐ 05: cỡ 14, đứng đậm") },
            { SemanticRole.SignTitle, new LegalFontSizeRange(14, 14, 14, "Chức vụ người ký HĐ 05: cỡ 14, đứng thường") },
            { SemanticRole.SignerName, new LegalFontSizeRange(14, 14, 14, "Họ tên người ký HĐ 05: cỡ 14, đứng đậm") },
            { SemanticRole.DirectRecipient, new LegalFontSizeRange(14, 15, 14, "Kính gửi HĐ 05: cỡ 14-15") },
            { SemanticRole.RecipientHeader, new LegalFontSizeRange(14, 14, 14, "Từ 'Nơi nhận:' HĐ 05: cỡ 14, đứng gạch chân") },
            { SemanticRole.RecipientItem, new LegalFontSizeRange(12, 12, 12, "Danh mục nơi nhận HĐ 05: cỡ 12, đứng thường") },
            { SemanticRole.UrgencyIndicator, new LegalFontSizeRange(14, 14, 14, "Độ khẩn HĐ 05: cỡ 14, đứng đậm") },
            { SemanticRole.SecurityIndicator, new LegalFontSizeRange(14, 14, 14, "Chữ chỉ mức độ mật: mặc định ứng dụng 14; HD05 không quy định riêng cỡ dấu mật") },
            { SemanticRole.CirculationScope, new LegalFontSizeRange(12, 12, 12, "Lưu hành HĐ 05: cỡ 12, đứng đậm") },
            { SemanticRole.DraftIndicator, new LegalFontSizeRange(14, 14, 14, "Dự thảo HĐ 05: cỡ 14, nghiêng") },
            { SemanticRole.CreatorSymbol, new LegalFontSizeRange(11, 11, 11, "Ký hiệu người soạn thảo HĐ 05: cỡ 11, đứng") },
            { SemanticRole.ContactInfo, new LegalFontSizeRange(10, 10, 10, "Thông tin liên hệ HĐ 05: cỡ 10, đứng") },
        };

        /// <summary>
        /// Table for RulePackType.TT68_2023_BQP. Every entry has min, max and default equal, so any
        /// size clamped against it collapses to one value. It is the only table with SignRankName
        /// and CopyElectronic keys, and it has no PartyHeader entry.
        /// </summary>
        private static readonly Dictionary<SemanticRole, LegalFontSizeRange> TT68Ranges =
            new Dictionary<SemanticRole, LegalFontSizeRange>
        {
            { SemanticRole.NationalHeader, new LegalFontSizeRange(13, 13, 13, "Quốc hiệu TT 68: cỡ 13, đứng đậm") },
            { SemanticRole.Motto, new LegalFontSizeRange(13, 13, 13, "Tiêu ngữ TT 68: cỡ 13, đứng đậm") },
            { SemanticRole.SuperiorAgency, new LegalFontSizeRange(13, 13, 13, "Cơ quan cấp trên TT 68: cỡ 13, đứng thường") },
            { SemanticRole.IssuingAgency, new LegalFontSizeRange(13, 13, 13, "Cơ quan ban hành TT 68: cỡ 13, đứng đậm") },
            { SemanticRole.DocumentNumber, new LegalFontSizeRange(13, 13, 13, "Số ký hiệu TT 68: cỡ 13, đứng thường") },
            { SemanticRole.DocumentDate, new LegalFontSizeRange(13, 13, 13, "Địa danh ngày tháng TT 68: cỡ 13, nghiêng") },
            { SemanticRole.DocumentType, new LegalFontSizeRange(14, 14, 14, "Tên loại văn bản TT 68: cỡ 14, đứng đậm") },
            { SemanticRole.SubjectExcerpt, new LegalFontSizeRange(14, 14, 14, "Trích yếu văn bản TT 68: cỡ 14, đứng đậm") },
            { SemanticRole.DispatchSubject, new LegalFontSizeRange(12, 12, 12, "Trích yếu công văn TT 68: cỡ 12, đứng thường") },
            { SemanticRole.LegalGround, new LegalFontSizeRange(14, 14, 14, "Căn cứ ban hành TT 68: cỡ 14") },
            { SemanticRole.BodyText, new LegalFontSizeRange(14, 14, 14, "Nội dung văn bản TT 68: cỡ 14, đứng thường") },
            { SemanticRole.PartHeader, new LegalFontSizeRange(14, 14, 14, "Phần TT 68: cỡ 14, đứng đậm") },
            { SemanticRole.ChapterHeader, new LegalFontSizeRange(14, 14, 14, "Chương TT 68: cỡ 14, đứng đậm") },
            { SemanticRole.SectionHeader, new LegalFontSizeRange(14, 14, 14, "Mục TT 68: cỡ 14, đứng đậm") },
            { SemanticRole.ArticleTitle, new LegalFontSizeRange(14, 14, 14, "Điều TT 68: cỡ 14, đứng đậm") },
            { SemanticRole.ClauseText, new LegalFontSizeRange(14, 14, 14, "Khoản TT 68: cỡ 14, đứng") },
            { SemanticRole.PointText, new LegalFontSizeRange(14, 14, 14, "Điểm TT 68: cỡ 14, đứng") },
            { SemanticRole.SignAuthority, new LegalFontSizeRange(14, 14, 14, "Quyền hạn ký TT 68: cỡ 14, đứng đậm") },
            { SemanticRole.SignTitle, new LegalFontSizeRange(14, 14, 14, "Chức vụ người ký TT 68: cỡ 14, đứng đậm") },
            { SemanticRole.SignRankName, new LegalFontSizeRange(14, 14, 14, "Quân hàm họ tên TT 68: cỡ 14, đứng đậm") },
            { SemanticRole.SignerName, new LegalFontSizeRange(14, 14, 14, "Họ tên người ký TT 68: cỡ 14, đứng đậm") },
            { SemanticRole.DirectRecipient, new LegalFontSizeRange(14, 14, 14, "Kính gửi TT 68: cỡ 14, đứng") },
            { SemanticRole.RecipientHeader, new LegalFontSizeRange(12, 12, 12, "Từ 'Nơi nhận:' TT 68: cỡ 12, nghiêng đậm") },
            { SemanticRole.RecipientItem, new LegalFontSizeRange(11, 11, 11, "Danh mục nơi nhận TT 68: cỡ 11, đứng thường") },
            { SemanticRole.UrgencyIndicator, new LegalFontSizeRange(13, 13, 13, "Độ khẩn TT 68: cỡ 13, đứng đậm") },
            { SemanticRole.SecurityIndicator, new LegalFontSizeRange(13, 13, 13, "Chữ chỉ mức độ mật: mặc định ứng dụng 13; mẫu dấu theo pháp luật bảo mật riêng") },
            { SemanticRole.CirculationScope, new LegalFontSizeRange(13, 13, 13, "Lưu hành TT 68: cỡ 13, đứng đậm") },
            { SemanticRole.DraftIndicator, new LegalFontSizeRange(13, 13, 13, "Dự thảo TT 68: cỡ 13, đứng đậm") },
            { SemanticRole.CreatorSymbol, new LegalFontSizeRange(11, 11, 11, "Ký hiệu người soạn thảo TT 68: cỡ 11, đứng") },
            { SemanticRole.ContactInfo, new LegalFontSizeRange(12, 12, 12, "Thông tin liên hệ TT 68: cỡ 12, đứng") },
            { SemanticRole.CopyElectronic, new LegalFontSizeRange(10, 10, 10, "Ký số văn bản số hóa TT 68: cỡ 10, đứng") },
        };

        /// <summary>
        /// Table for RulePackType.HD29_TWDTN. Like the HD05 table it uses PartyHeader rather than
        /// NationalHeader/Motto and has no SignRankName or CopyElectronic. It spans the widest
        /// spread of sizes: CreatorSymbol is fixed at 8 and DocumentType at 16. ContactInfo is the
        /// one entry whose text says the source sets no size, so it allows 10-12 with the
        /// application default of 11.
        /// </summary>
        private static readonly Dictionary<SemanticRole, LegalFontSizeRange> HD29Ranges =
            new Dictionary<SemanticRole, LegalFontSizeRange>
        {
            { SemanticRole.PartyHeader, new LegalFontSizeRange(15, 15, 15, "Tiêu đề Đoàn HD 29: cỡ 15, đứng đậm, có kẻ ngang") },
            { SemanticRole.SuperiorAgency, new LegalFontSizeRange(14, 14, 14, "Tổ chức Đoàn cấp trên HD 29: cỡ 14, đứng") },
            { SemanticRole.IssuingAgency, new LegalFontSizeRange(14, 14, 14, "Cơ quan ban hành HD 29: cỡ 14, đứng đậm") },
            { SemanticRole.DocumentNumber, new LegalFontSizeRange(14, 14, 14, "Số ký hiệu HD 29: cỡ 14, đứng") },
            { SemanticRole.DocumentDate, new LegalFontSizeRange(13, 13, 13, "Địa điểm, ngày tháng HD 29: cỡ 13, nghiêng") },
            { SemanticRole.DispatchSubject, new LegalFontSizeRange(12, 12, 12, "Trích yếu công văn HD 29: cỡ 12, nghiêng") },
            { SemanticRole.DocumentType, new LegalFontSizeRange(16, 16, 16, "Tên loại văn bản HD 29: cỡ 16, đứng đậm") },
            { SemanticRole.SubjectExcerpt, new LegalFontSizeRange(14, 14, 14, "Trích yếu HD 29: cỡ 14, đứng đậm") },
            { SemanticRole.LegalGround, new LegalFontSizeRange(14, 14, 14, "Căn cứ HD 29: cỡ nội dung 14, đứng") },
            { SemanticRole.BodyText, new LegalFontSizeRange(14, 14, 14, "Nội dung văn bản HD 29: cỡ 14, đứng") },
            { SemanticRole.PartHeader, new LegalFontSizeRange(15, 16, 15, "Phần HD 29: cỡ 15-16, đứng đậm") },
            { SemanticRole.ChapterHeader, new LegalFontSizeRange(14, 14, 14, "Tiêu đề phần HD 29: cỡ 14, đứng đậm") },
            { SemanticRole.SectionHeader, new LegalFontSizeRange(14, 14, 14, "Mục HD 29: cỡ 14, in hoa đứng đậm") },
            { SemanticRole.ArticleTitle, new LegalFontSizeRange(14, 14, 14, "Khoản có tiêu đề HD 29: cỡ 14, đứng đậm") },
            { SemanticRole.ClauseText, new LegalFontSizeRange(14, 14, 14, "Khoản HD 29: cỡ 14") },
            { SemanticRole.PointText, new LegalFontSizeRange(14, 14, 14, "Điểm HD 29: cỡ 14") },
            { SemanticRole.SignAuthority, new LegalFontSizeRange(14, 14, 14, "Thể thức đề ký HD 29: cỡ 14, in hoa đứng đậm") },
            { SemanticRole.SignTitle, new LegalFontSizeRange(14, 14, 14, "Chức vụ người ký HD 29: cỡ 14, in hoa đứng") },
            { SemanticRole.SignerName, new LegalFontSizeRange(14, 14, 14, "Họ tên người ký HD 29: cỡ 14, đứng đậm") },
            { SemanticRole.DirectRecipient, new LegalFontSizeRange(14, 14, 14, "Kính gửi HD 29: cỡ 14, đứng đậm") },
            { SemanticRole.RecipientHeader, new LegalFontSizeRange(13, 13, 13, "Từ 'Nơi nhận:' HD 29: cỡ 13, đứng đậm") },
            { SemanticRole.RecipientItem, new LegalFontSizeRange(11, 11, 11, "Danh sách nơi nhận HD 29: cỡ 11, đứng") },
            { SemanticRole.SecurityIndicator, new LegalFontSizeRange(13, 13, 13, "Chỉ mức độ mật HD 29: cỡ 13, đứng đậm, khung") },
            { SemanticRole.UrgencyIndicator, new LegalFontSizeRange(13, 13, 13, "Chỉ mức độ khẩn HD 29: cỡ 13, đứng đậm") },
            { SemanticRole.DraftIndicator, new LegalFontSizeRange(13, 13, 13, "Chỉ dẫn dự thảo HD 29: cỡ 13, đứng đậm") },
            { SemanticRole.CirculationScope, new LegalFontSizeRange(12, 12, 12, "Chỉ dẫn tài liệu hội nghị HD 29: cỡ 12, nghiêng") },
            { SemanticRole.CreatorSymbol, new LegalFontSizeRange(8, 8, 8, "Ký hiệu lưu văn bản, mã số HD 29: cỡ 8, nghiêng") },
            { SemanticRole.ContactInfo, new LegalFontSizeRange(10, 12, 11, "Thông tin liên hệ HD 29: nguồn không quy định, mặc định ứng dụng 11") },
        };

        /// <summary>
        /// Resolves the range in two steps: rule pack to table, then role to entry. It never
        /// returns null, because a missing role yields a new generic range.
        /// </summary>
        public static LegalFontSizeRange GetLegalRange(RulePackType rulePack, SemanticRole role)
        {
            // The three named packs get their own tables. Every other RulePackType value,
            // including the ND30 one, falls through to ND30Ranges. A newly added pack value
            // therefore silently inherits ND30 sizes until a branch is added here.
            var ranges = rulePack == RulePackType.TT68_2023_BQP ? TT68Ranges
                : rulePack == RulePackType.HD05_VPTW ? HD05Ranges
                : rulePack == RulePackType.HD29_TWDTN ? HD29Ranges
                : ND30Ranges;
            // The fallback is not taken from ND30Ranges but hard-coded as 13-14 with default 14,
            // whichever pack was chosen. Example: (HD05_VPTW, NationalHeader) misses HD05Ranges
            // and returns (13, 14, 14), while (TT68_2023_BQP, NationalHeader) hits its table and
            // returns (13, 13, 13).
            return ranges.TryGetValue(role, out var range) ? range : new LegalFontSizeRange(13, 14, 14, "Mặc định: cỡ 13-14");
        }

        /// <summary>
        /// Brings a requested size into the range GetLegalRange picks for this pack and role. It
        /// inherits both fallbacks there: unknown packs are checked against ND30 and unknown roles
        /// against 13-14. The exact adjustment, including any rounding, is whatever
        /// LegalFontSizeRange.Clamp does with the value.
        /// </summary>
        public static float EnsureLegalInteger(RulePackType rulePack, SemanticRole role, float size)
        {
            // Resolved on every call rather than cached; the lookup is a dictionary read plus, for
            // a missing role, one small allocation.
            var legal = GetLegalRange(rulePack, role);
            // For TT68 entries min equals max, so any input ends up at that single size as far as
            // Clamp keeps to the range. For ranged entries such as ND30 BodyText (13-14), the
            // result depends on where the input falls relative to 13 and 14.
            return legal.Clamp(size);
        }

        /// <summary>
        /// Table text has no SemanticRole entry, so this range is chosen by rule pack only and
        /// built anew per call. For HD05, TT68 and ND30 it matches that pack's BodyText entry: HD05
        /// (14, 15, 14), TT68 (14, 14, 14), ND30 (13, 14, 14). HD29 differs: its BodyText is fixed
        /// at 14, but tables here may go down to 12 with the default still 14.
        /// </summary>
        public static LegalFontSizeRange GetTableFontSizeRange(RulePackType rulePack)
        {
            // The discard arm covers ND30 and every unmatched pack, in line with the fallthrough
            // in GetLegalRange. If a pack value is added, it must be added both here and there to
            // keep the two lookups consistent.
            return rulePack switch
            {
                RulePackType.HD05_VPTW => new LegalFontSizeRange(14, 15, 14, "Bảng biểu HD05: dùng dải nội dung 14-15 khi nguồn không quy định riêng cỡ bảng"),
                RulePackType.TT68_2023_BQP => new LegalFontSizeRange(14, 14, 14, "Bảng biểu TT68: dùng cỡ nội dung 14 khi nguồn không quy định riêng cỡ bảng"),
                RulePackType.HD29_TWDTN => new LegalFontSizeRange(12, 14, 14, "Bảng biểu HD 29: nguồn không quy định riêng, dùng dải 12-14 (mặc định cỡ nội dung 14)"),
                _ => new LegalFontSizeRange(13, 14, 14, "Bảng biểu NĐ30: dùng dải nội dung 13-14 khi nguồn không quy định riêng cỡ bảng"),
            };
        }

        /// <summary>
        /// Page-number sizes per rule pack, separate from the role tables and rebuilt on each call.
        /// HD05 and TT68 fix the size at 14, although HD05 body text may be 14-15. HD29 and ND30
        /// allow 13-14 with default 14.
        /// </summary>
        public static LegalFontSizeRange GetPageNumberFontSizeRange(RulePackType rulePack)
        {
            // As in GetTableFontSizeRange, the discard arm maps ND30 and any unlisted pack to the
            // 13-14 range, so adding a pack here without a matching table branch leaves it on ND30
            // values.
            return rulePack switch
            {
                RulePackType.HD05_VPTW => new LegalFontSizeRange(14, 14, 14, "Số trang HĐ 05: cỡ 14"),
                RulePackType.TT68_2023_BQP => new LegalFontSizeRange(14, 14, 14, "Số trang TT 68: cỡ 14"),
                RulePackType.HD29_TWDTN => new LegalFontSizeRange(13, 14, 14, "Số trang HD 29: cỡ 13-14, đứng, mặc định 14"),
                _ => new LegalFontSizeRange(13, 14, 14, "Số trang NĐ 30: cỡ 13-14, mặc định 14"),
            };
        }
    }
}
