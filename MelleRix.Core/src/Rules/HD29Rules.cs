/*
 * Builds the Youth Union formatting profile from this class's own constants instead of from the
 * ND30 profile. Typography, page setup, page number and table preset are set in one initializer, a
 * style is then stored for each listed semantic role, and layout defaults are applied last. Next
 * to the profile sit lookup tables: signing-authority prefixes, security and urgency levels, copy
 * types, A5 document types, and maps from document types, agencies and internal units to
 * abbreviations. GetDocTypeAbbreviation reads only the document-type map and returns an empty
 * string when nothing matches.
 */
using System;
using System.Collections.Generic;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;

namespace MelleRix.Core.Rules
{
    /// <summary>
    /// Hướng dẫn số 29-HD/TWĐTN-VP ngày 29/10/2013 của Ban Bí thư Trung ương Đoàn
    /// Hướng dẫn thể thức và kỹ thuật trình bày văn bản của Đoàn TNCS Hồ Chí Minh
    /// 
    /// Áp dụng cho 18 loại văn bản của Đoàn TNCS Hồ Chí Minh từ Trung ương đến chi đoàn, phân đoàn
    /// </summary>
    public static class HD29Rules
    {
        /// <summary>
        /// ProfileId, Name, Source and Description go to the ProfileModel constructor in that
        /// order, together with the pack type HD29_TWDTN.
        /// </summary>
        public const string ProfileId = "PROFILE_DOAN";
        public const string Name = "Văn bản của Đoàn TNCS Hồ Chí Minh";
        public const string Source = "Hướng dẫn số 29-HD/TWĐTN-VP ngày 29/10/2013 của Ban Bí thư Trung ương Đoàn";
        public const string Description = "Thể thức văn bản của Đoàn TNCS Hồ Chí Minh từ Trung ương đến chi đoàn, phân đoàn";

        // Header/thông tin cơ quan
        public const string HeaderTitle = "ĐOÀN TNCS HỒ CHÍ MINH";
        public const string AgencySeparator = "***";
        public const string ExcerptSeparator = "---------------";
        /// <summary>
        /// Ends with a space, so text placed right after it needs no separator of its own.
        /// </summary>
        public const string NumberPrefix = "Số: ";
        /// <summary>
        /// Same value as the congress entry in AgencyAbbreviations. AgencySymbols lists the other
        /// ten agency values but not this one.
        /// </summary>
        public const string CongressSymbol = "ĐH"; // Ký hiệu Đại hội đoàn
        public const string CopySymbol = "BS"; // Ký hiệu bản sao

        // Mục II - Nội dung trình bày
        public const float FirstLineIndentMm = 12.7f; // Lùi dòng đầu tiên của đoạn 0,5 inch (~12.7mm)
        public const float MaxParagraphSpacingPt = 6f; // Giãn và thu không vượt quá 6pt
        /// <summary>
        /// Bounds for line-spacing multiples. The 1.15 used for Typography and for body, clause and
        /// point text lies inside the 1.0 to 1.2 range.
        /// </summary>
        public const float MinLineSpacingMultiple = 1.0f;
        public const float MaxLineSpacingMultiple = 1.2f;
        
        // Mục IV - Trình bày phần đầu văn bản
        public const float MarginTopMm = 20f;
        /// <summary>
        /// Single-sided margins are 20 mm top, bottom and right, and 30 mm left.
        /// </summary>
        public const float MarginBottomMm = 20f;
        public const float MarginLeftMm = 30f;
        public const float MarginRightMm = 20f;
        /// <summary>
        /// The duplex values swap the single-sided side widths: left 20 equals MarginRightMm, and
        /// right 30 equals MarginLeftMm.
        /// </summary>
        public const float DuplexMarginLeftMm = 20f;
        public const float DuplexMarginRightMm = 30f;

        /// <summary>
        /// Tạo profile HD29
        /// </summary>
        public static ProfileModel CreateProfile()
        {
            // The nested forms such as "Typography = { ... }" have no new, so they set properties
            // on objects the constructor already created instead of replacing them. If one of
            // those objects were null, this line would throw NullReferenceException.
            // SpacingAfterPt 6 equals the MaxParagraphSpacingPt cap.
            ProfileModel profile = new ProfileModel(
                ProfileId,
                RulePackType.HD29_TWDTN,
                Name,
                Source,
                Description)
            {
                Typography =
                {
                    FontName = "Times New Roman",
                    BodySizePt = 14f,
                    LineSpacingRule = LineSpacingType.Multiple,
                    LineSpacingValue = 1.15f,
                    SpacingBeforePt = 0f,
                    SpacingAfterPt = 6f,
                    FirstLineIndentMm = FirstLineIndentMm,
                    Alignment = AlignmentType.Justify
                },
                PageSetup =
                {
                    PaperSizeName = "A4",
                    Orientation = PaperOrientation.Portrait,
                    MarginTopMm = MarginTopMm,
                    MarginBottomMm = MarginBottomMm,
                    MarginLeftMm = MarginLeftMm,
                    MarginRightMm = MarginRightMm,
                    DuplexMarginLeftMm = DuplexMarginLeftMm,
                    DuplexMarginRightMm = DuplexMarginRightMm,
                    MirrorMargins = false
                },
                PageNumber =
                {
                    SizePt = 14f,
                    Position = PageNumberPosition.TopCenter,
                    DistanceFromTopMm = 10f,
                    HideFirstPage = true
                },
                TablePreset =
                {
                    HeaderFontSizePt = 14f,
                    HeaderBold = true,
                    BodyFontSizePt = 14f,
                    CellPaddingTopMm = 1.5f,
                    CellPaddingBottomMm = 1.5f,
                    CellPaddingLeftMm = 2.0f,
                    CellPaddingRightMm = 2.0f
                }
            };

            // Styles go straight into ComponentStyles with no base profile, so a role not assigned
            // in this method has no entry before ComponentLayoutDefaults.Apply runs. PartyHeader
            // is the only style here with a non-None underline, a solid full-width rule. At 15 pt
            // it shares the next-largest size with PartHeader.
            profile.ComponentStyles[SemanticRole.PartyHeader] = new ComponentStyle(SemanticRole.PartyHeader, 15f, true, false, AlignmentType.Center, UnderlineRuleType.SolidFullWidth)
            {
                IsUppercase = true
            };
            // SuperiorAgency and IssuingAgency are both 14 pt, uppercase and centered. They differ
            // only in the first flag after the size.
            profile.ComponentStyles[SemanticRole.SuperiorAgency] = new ComponentStyle(SemanticRole.SuperiorAgency, 14f, false, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                IsUppercase = true
            };
            profile.ComponentStyles[SemanticRole.IssuingAgency] = new ComponentStyle(SemanticRole.IssuingAgency, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                IsUppercase = true
            };
            profile.ComponentStyles[SemanticRole.DocumentNumber] = new ComponentStyle(SemanticRole.DocumentNumber, 14f, false, false, AlignmentType.Center, UnderlineRuleType.None);
            // Differs from DocumentNumber in size (13 instead of 14) and in the second flag after
            // the size.
            profile.ComponentStyles[SemanticRole.DocumentDate] = new ComponentStyle(SemanticRole.DocumentDate, 13f, false, true, AlignmentType.Center, UnderlineRuleType.None);
            // At 16 pt this is the largest size in the profile. The indent is set to 0 explicitly,
            // because a nonzero first-line indent would shift a centered line sideways.
            profile.ComponentStyles[SemanticRole.DocumentType] = new ComponentStyle(SemanticRole.DocumentType, 16f, true, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                IsUppercase = true,
                FirstLineIndentMm = 0f
            };
            // Centered at 14 pt with zero indent, for the same reason as DocumentType.
            profile.ComponentStyles[SemanticRole.SubjectExcerpt] = new ComponentStyle(SemanticRole.SubjectExcerpt, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                FirstLineIndentMm = 0f
            };
            // At 12 pt this is the smallest centered size, shared only with CirculationScope.
            profile.ComponentStyles[SemanticRole.DispatchSubject] = new ComponentStyle(SemanticRole.DispatchSubject, 12f, false, true, AlignmentType.Center, UnderlineRuleType.None);
            // Justified 14 pt with both flags after the size false, a 12.7 mm indent and 6 pt
            // after. Unlike BodyText, it has no line-spacing override.
            profile.ComponentStyles[SemanticRole.LegalGround] = new ComponentStyle(SemanticRole.LegalGround, 14f, false, false, AlignmentType.Justify, UnderlineRuleType.None)
            {
                FirstLineIndentMm = FirstLineIndentMm,
                SpacingAfterPt = 6f
            };
            // BodyText, ClauseText and PointText have identical settings (14 pt, justified, 12.7
            // mm indent, 6 pt after, 1.15 multiple), and these repeat the Typography values. A
            // change to body spacing must be made on all three and on Typography to keep them
            // aligned.
            profile.ComponentStyles[SemanticRole.BodyText] = new ComponentStyle(SemanticRole.BodyText, 14f, false, false, AlignmentType.Justify, UnderlineRuleType.None)
            {
                FirstLineIndentMm = FirstLineIndentMm,
                SpacingAfterPt = 6f,
                LineSpacingRule = LineSpacingType.Multiple,
                LineSpacingValue = 1.15f
            };
            // PartHeader (15 pt) and ChapterHeader (14 pt) are both centered with zero indent.
            profile.ComponentStyles[SemanticRole.PartHeader] = new ComponentStyle(SemanticRole.PartHeader, 15f, true, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                FirstLineIndentMm = 0f
            };
            profile.ComponentStyles[SemanticRole.ChapterHeader] = new ComponentStyle(SemanticRole.ChapterHeader, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                FirstLineIndentMm = 0f
            };
            // Justified rather than centered, so it keeps the 12.7 mm indent. It adds 6 pt before
            // and after, each equal to the MaxParagraphSpacingPt cap.
            profile.ComponentStyles[SemanticRole.SectionHeader] = new ComponentStyle(SemanticRole.SectionHeader, 14f, true, false, AlignmentType.Justify, UnderlineRuleType.None)
            {
                IsUppercase = true,
                FirstLineIndentMm = FirstLineIndentMm,
                SpacingBeforePt = 6f,
                SpacingAfterPt = 6f
            };
            // Sets only the indent. Unlike clause and point text, it has no spacing-after or
            // line-spacing override.
            profile.ComponentStyles[SemanticRole.ArticleTitle] = new ComponentStyle(SemanticRole.ArticleTitle, 14f, true, false, AlignmentType.Justify, UnderlineRuleType.None)
            {
                FirstLineIndentMm = FirstLineIndentMm
            };
            profile.ComponentStyles[SemanticRole.ClauseText] = new ComponentStyle(SemanticRole.ClauseText, 14f, false, false, AlignmentType.Justify, UnderlineRuleType.None)
            {
                FirstLineIndentMm = FirstLineIndentMm,
                SpacingAfterPt = 6f,
                LineSpacingRule = LineSpacingType.Multiple,
                LineSpacingValue = 1.15f
            };
            profile.ComponentStyles[SemanticRole.PointText] = new ComponentStyle(SemanticRole.PointText, 14f, false, false, AlignmentType.Justify, UnderlineRuleType.None)
            {
                FirstLineIndentMm = FirstLineIndentMm,
                SpacingAfterPt = 6f,
                LineSpacingRule = LineSpacingType.Multiple,
                LineSpacingValue = 1.15f
            };
            // SignAuthority and SignTitle are uppercase, while SignerName uses IsTitleCase
            // instead. All three are 14 pt and centered.
            profile.ComponentStyles[SemanticRole.SignAuthority] = new ComponentStyle(SemanticRole.SignAuthority, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                IsUppercase = true
            };
            profile.ComponentStyles[SemanticRole.SignTitle] = new ComponentStyle(SemanticRole.SignTitle, 14f, false, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                IsUppercase = true
            };
            profile.ComponentStyles[SemanticRole.SignerName] = new ComponentStyle(SemanticRole.SignerName, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                IsTitleCase = true
            };
            // DirectRecipient is centered at 14 pt. RecipientHeader (13 pt) and RecipientItem (11
            // pt) are left-aligned.
            profile.ComponentStyles[SemanticRole.DirectRecipient] = new ComponentStyle(SemanticRole.DirectRecipient, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None);
            profile.ComponentStyles[SemanticRole.RecipientHeader] = new ComponentStyle(SemanticRole.RecipientHeader, 13f, true, false, AlignmentType.Left, UnderlineRuleType.None);
            profile.ComponentStyles[SemanticRole.RecipientItem] = new ComponentStyle(SemanticRole.RecipientItem, 11f, false, false, AlignmentType.Left, UnderlineRuleType.None);
            // SecurityIndicator and DraftIndicator set HasBorderBox. UrgencyIndicator, also 13 pt,
            // uppercase and centered, does not.
            profile.ComponentStyles[SemanticRole.SecurityIndicator] = new ComponentStyle(SemanticRole.SecurityIndicator, 13f, true, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                IsUppercase = true,
                HasBorderBox = true
            };
            profile.ComponentStyles[SemanticRole.UrgencyIndicator] = new ComponentStyle(SemanticRole.UrgencyIndicator, 13f, true, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                IsUppercase = true
            };
            profile.ComponentStyles[SemanticRole.DraftIndicator] = new ComponentStyle(SemanticRole.DraftIndicator, 13f, true, false, AlignmentType.Center, UnderlineRuleType.None)
            {
                IsUppercase = true,
                HasBorderBox = true
            };
            profile.ComponentStyles[SemanticRole.CirculationScope] = new ComponentStyle(SemanticRole.CirculationScope, 12f, false, true, AlignmentType.Center, UnderlineRuleType.None);
            // At 8 pt, CreatorSymbol is the smallest size in the profile.
            profile.ComponentStyles[SemanticRole.CreatorSymbol] = new ComponentStyle(SemanticRole.CreatorSymbol, 8f, false, true, AlignmentType.Left, UnderlineRuleType.None);
            profile.ComponentStyles[SemanticRole.ContactInfo] = new ComponentStyle(SemanticRole.ContactInfo, 11f, false, false, AlignmentType.Left, UnderlineRuleType.None);
            profile.ComponentStyles[SemanticRole.AppendixTitle] = new ComponentStyle(SemanticRole.AppendixTitle, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None);
            // CopyPaper is the only right-aligned style in this profile.
            profile.ComponentStyles[SemanticRole.CopyPaper] = new ComponentStyle(SemanticRole.CopyPaper, 14f, false, true, AlignmentType.Right, UnderlineRuleType.None);

            // Called after every role is stored, so it sees the complete ComponentStyles map.
            ComponentLayoutDefaults.Apply(profile);
            return profile;
        }

        // Chức vụ ký thay (Mục VI.1)
        public static readonly string[] SignAuthorityPrefixes = new string[]
        {
            "TM.", // Thay mặt
            "KT.", // Ký thay 
            "TL.", // Thừa lệnh
            "Q."   // Quyền
        };

        // Mức độ mật (Mục V.10)
        public static readonly string[] SecurityLevels = new string[]
        {
            "MẬT",
            // KHÔNG có "TỐI MẬT" và "TUYỆT MẬT"
        };

        // Mức độ khẩn (Mục V.11)
        public static readonly string[] UrgencyLevels = new string[]
        {
            "HỎA TỐC",
            "THƯỢNG KHẨN",
            "KHẨN"
        };

        // Loại bản sao (Mục V.17)
        public static readonly string[] CopyTypes = new string[]
        {
            "Sao nguyên văn bản chính",
            "Sao lục",
            "Trích sao từ bản chính số..... ngày.....của ....."
        };

        // Loại văn bản khổ A5 (Mục II.5)
        public static readonly string[] A5DocumentTypes = new string[]
        {
            "GIẤY GIỚI THIỆU",
            "PHIẾU GỬI",
            "PHIẾU CHUYỂN"
        };

        /// <summary>
        /// Lấy chữ viết tắt chuẩn cho loại văn bản theo Phụ lục IVb HD 29
        /// </summary>
        public static string GetDocTypeAbbreviation(string documentType)
        {
            // Blank input and a failed lookup both return string.Empty, never null, so an empty
            // result means no abbreviation.
            if (string.IsNullOrWhiteSpace(documentType))
            {
                return string.Empty;
            }
            // Trimming lets "  Báo cáo " find the "Báo cáo" key and return "BC".
            string key = documentType.Trim();
            // The map uses StringComparer.OrdinalIgnoreCase, so "BÁO CÁO" and "báo cáo" already
            // match here. "Quyết định" and "Quy định" both yield "QĐ", so an abbreviation does not
            // identify a single type.
            if (DocTypeAbbreviations.TryGetValue(key, out string abbr))
            {
                return abbr;
            }
            // The fallback compares every entry using the current culture and ignoring case. This
            // can equate strings that ordinal comparison keeps apart, such as an accented letter
            // written precomposed in one string and as a base letter plus combining mark in the
            // other.
            foreach (var pair in DocTypeAbbreviations)
            {
                if (string.Equals(pair.Key, key, StringComparison.CurrentCultureIgnoreCase))
                {
                    return pair.Value;
                }
            }
            // Example: "GIẤY GIỚI THIỆU" returns "GGT", but "PHIẾU GỬI" and "PHIẾU CHUYỂN" from
            // A5DocumentTypes have no key and fall through to this empty result.
            return string.Empty;
        }

        // Map loại văn bản sang chữ viết tắt (Phụ lục IVb)
        public static readonly Dictionary<string, string> DocTypeAbbreviations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Quyết định", "QĐ" },
            { "Quy định", "QĐ" },
            { "Chỉ thị", "CT" },
            { "Chương trình", "CTr" },
            { "Thông tri", "TT" },
            { "Tờ trình", "TTr" },
            { "Công văn", "CV" },
            { "Báo cáo", "BC" },
            { "Kế hoạch", "KH" },
            { "Thông báo", "TB" },
            { "Nghị quyết", "NQ" },
            { "Hướng dẫn", "HD" },
            { "Biên bản", "BB" },
            { "Giấy giới thiệu", "GGT" }
        };

        // Map cơ quan ban hành sang ký hiệu (Phụ lục IVc)
        public static readonly Dictionary<string, string> AgencyAbbreviations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Ban Bí thư, Ban Thường vụ, Ban Chấp hành Trung ương Đoàn", "TWĐTN" },
            { "Ủy ban Kiểm tra Trung ương Đoàn", "UBKTTWĐ" },
            { "Tỉnh đoàn, thành đoàn thuộc Trung ương", "TĐTN" },
            { "Đoàn khối các cơ quan Trung ương, Đoàn khối Doanh nghiệp Trung ương", "ĐTNK" },
            { "Đoàn Thanh niên Bộ Công an", "ĐTNCA" },
            { "Ban Cán sự Đoàn", "BCSĐ" },
            { "Đoàn cấp quận và tương đương, Đoàn cấp cơ sở, Đoàn bộ phận", "ĐTN" },
            { "Chi đoàn cơ sở", "CĐCS" },
            { "Chi đoàn", "CĐ" },
            { "Phân đoàn", "PĐ" },
            { "Đại hội các cấp", "ĐH" }
        };

        // Map đơn vị nội bộ (Phụ lục IVc)
        public static readonly Dictionary<string, string> UnitAbbreviations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Văn phòng", "VP" },
            { "Ban Tổ chức", "BTC" },
            { "Ban Kiểm tra", "BKT" },
            { "Ban Tổ chức - Kiểm tra", "TCKT" },
            { "Ban Thanh niên trường học", "TNTH" },
            { "Ban Đoàn kết tập hợp thanh niên", "ĐKTHTN" },
            { "Trung tâm Thanh thiếu niên Trung ương", "TTNTW" },
            { "Tiểu ban", "TB" },
            { "Tổ công tác", "TCT" },
            { "Hội đồng", "HĐ" },
            { "Đoàn kiểm tra", "ĐKT" }
        };

        // Các ký hiệu cơ quan hợp lệ để kiểm tra Số hiệu (Heuristic)
        public static readonly string[] AgencySymbols = new string[]
        {
            "TWĐTN", "UBKTTWĐ", "TĐTN", "ĐTNK", "ĐTNCA", "BCSĐ", "ĐTN", "CĐCS", "CĐ", "PĐ"
        };
    }
}
