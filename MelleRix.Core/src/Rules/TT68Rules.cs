/*
 * Builds the style profile for the military rule pack and resolves per-role styles from a finished
 * profile. CreateProfile fills in typography, page setup, page numbering, table presets and one
 * ComponentStyle per semantic role. Its last step passes the profile to
 * ComponentLayoutDefaults.Apply, which reads the typography values just set. Apply overwrites
 * spacing on body-text roles and fills unset fields on header and signature roles.
 * DocumentStyleResolver.Resolve later reads a role's style from the profile; for legal-ground
 * paragraphs only, it returns a Clone whose italic depends on the rule pack and, for one pack, on
 * the document type name. TT68Rules also holds read-only word lists and numeric limits.
 */
namespace MelleRix.Core.Rules
{
    using System;
    using System.Collections.Generic;
    using MelleRix.Core.Enums;
    using MelleRix.Core.Models;

    /// <summary>
    /// Second pass over a profile's role styles, run once all styles exist. The two groups it
    /// handles are disjoint: the four body-layout roles never appear in the paragraph-block list. A
    /// role in neither group is left exactly as it was.
    /// </summary>
    public static class ComponentLayoutDefaults
    {
        /// <summary>
        /// The body-layout roles take spacing and line spacing from profile.Typography even when
        /// they already have values. Header, title and signature roles only get values for fields
        /// that are still null. Typography must be set before this runs, because its values are
        /// read rather than defaulted.
        /// </summary>
        public static void Apply(ProfileModel profile)
        {
            // Only the properties of the stored styles change, never the dictionary's keys or
            // entries, so the foreach is not disturbed.
            foreach (var kvp in profile.ComponentStyles)
            {
                var role = kvp.Key;
                if (IsDesignatedBodyLayoutRole(role))
                {
                    var style = kvp.Value;
                    // This is an unconditional overwrite: a SpacingBeforePt set in a body style's
                    // initializer is replaced by the typography value.
                    style.SpacingBeforePt = profile.Typography.SpacingBeforePt;
                    // The HD29 pack caps the space after at 6 pt and every other pack raises it to
                    // at least 6 pt. With the typography's 8 pt, HD29 gives Min(6, 8) = 6, while
                    // another pack gives Max(6, 8) = 8. With the typography's 4 pt, HD29 keeps 4
                    // and another pack lifts it to 6. In CreateProfile the typography value is 6,
                    // so the result is 6 either way.
                    style.SpacingAfterPt = profile.RulePack == RulePackType.HD29_TWDTN
                        ? Math.Min(6, profile.Typography.SpacingAfterPt) : Math.Max(6, profile.Typography.SpacingAfterPt);
                    style.LineSpacingRule = profile.Typography.LineSpacingRule;
                    style.LineSpacingValue = profile.Typography.LineSpacingValue;
                    // Unlike the spacing fields, the indent is only filled when unset, so a role's
                    // own FirstLineIndentMm survives.
                    if (style.FirstLineIndentMm == null)
                        style.FirstLineIndentMm = profile.Typography.FirstLineIndentMm;

                }

                // Document title, subject line and the header, recipient and signature blocks.
                // These get compact single-spaced defaults, and only where the style left a field
                // null.
                var paragraphBlockRole = role == SemanticRole.DocumentType
                    || role == SemanticRole.SubjectExcerpt
                    || role == SemanticRole.NationalHeader
                    || role == SemanticRole.Motto
                    || role == SemanticRole.PartyHeader
                    || role == SemanticRole.SuperiorAgency
                    || role == SemanticRole.IssuingAgency
                    || role == SemanticRole.DocumentNumber
                    || role == SemanticRole.DocumentDate
                    || role == SemanticRole.DispatchSubject
                    || role == SemanticRole.RecipientHeader
                    || role == SemanticRole.RecipientItem
                    || role == SemanticRole.SignAuthority
                    || role == SemanticRole.SignTitle
                    || role == SemanticRole.SignerName
                    || role == SemanticRole.SignRankName;
                if (paragraphBlockRole)
                {
                    var style = kvp.Value;
                    if (style.LineSpacingRule == null)
                        style.LineSpacingRule = LineSpacingType.Single;
                    if (style.LineSpacingValue == null)
                        style.LineSpacingValue = 1f;
                    if (style.SpacingBeforePt == null)
                        style.SpacingBeforePt = role == SemanticRole.DocumentType ? 6f : 0f;
                    if (style.SpacingAfterPt == null)
                        style.SpacingAfterPt = paragraphBlockRole && role != SemanticRole.NationalHeader
                            && role != SemanticRole.Motto && role != SemanticRole.PartyHeader
                            && role != SemanticRole.SuperiorAgency && role != SemanticRole.IssuingAgency
                            && role != SemanticRole.DocumentNumber && role != SemanticRole.DocumentDate
                            && role != SemanticRole.DispatchSubject && role != SemanticRole.RecipientHeader
                            && role != SemanticRole.RecipientItem && role != SemanticRole.SignAuthority
                            && role != SemanticRole.SignTitle && role != SemanticRole.SignerName
                            && role != SemanticRole.SignRankName ? 2f : 0f;
                    if (style.FirstLineIndentMm == null)
                        style.FirstLineIndentMm = 0f;
                    // Filled for every role in the group, so that none of these paragraphs is
                    // split across a page break unless its style says otherwise.
                    if (style.KeepLinesTogether == null)
                        style.KeepLinesTogether = true;
                    // KeepWithNext defaults to true only for the title, the subject line and the
                    // first two signature lines. This ties each of them to the paragraph that
                    // follows.
                    if (style.KeepWithNext == null)
                        style.KeepWithNext = role == SemanticRole.DocumentType
                            || role == SemanticRole.SubjectExcerpt
                            || role == SemanticRole.SignAuthority
                            || role == SemanticRole.SignTitle;
                }
            }
        }

        /// <summary>
        /// Membership test for the roles whose spacing Apply forces from the typography.
        /// LegalGround is included, so its spacing follows the same rule as body text.
        /// </summary>
        private static bool IsDesignatedBodyLayoutRole(SemanticRole role)
        {
            switch (role)
            {
                case SemanticRole.BodyText:
                case SemanticRole.ClauseText:
                case SemanticRole.PointText:
                case SemanticRole.LegalGround:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Looks up the effective style for one semantic role. Only LegalGround receives
    /// rule-pack-specific adjustments here.
    /// </summary>
    public static class DocumentStyleResolver
    {
        /// <summary>
        /// Throws ArgumentNullException when profile is null; role and documentType are not
        /// checked. Every role except LegalGround returns exactly the object GetComponentStyle
        /// produced. For LegalGround, bold, italic and size are set on the result of Clone rather
        /// than on baseStyle.
        /// </summary>
        public static ComponentStyle Resolve(ProfileModel profile, SemanticRole role, string documentType)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            var baseStyle = profile.GetComponentStyle(role);
            if (role != SemanticRole.LegalGround) return baseStyle;
            var style = baseStyle.Clone();
            // Bold is always cleared for legal grounds, whatever the profile's LegalGround style
            // holds.
            style.Bold = false;
            // Mặc định giữ italic cho ND30_2020 và CAND_TT26_BCA.
            style.Italic = profile.RulePack == RulePackType.ND30_2020 || profile.RulePack == RulePackType.CAND_TT26_BCA || (profile.RulePack == RulePackType.TT68_2023_BQP && UsesItalicGrounds(documentType));
            // The size passes through LegalFontSizeStandards with the rule pack and role. It
            // starts from the base style's size, not from anything set on the clone.
            style.SizePt = LegalFontSizeStandards.EnsureLegalInteger(profile.RulePack, role, baseStyle.SizePt);
            return style;
        }

        /// <summary>
        /// Tells whether a document type name is one of four types whose legal grounds are italic.
        /// A null or empty name normalizes to "" and returns false.
        /// </summary>
        public static bool UsesItalicGrounds(string documentType)
        {
            // Decomposing to FormD splits letters from their accents, and the regex removes the
            // accent marks. The letter đ is not built from a base letter and a mark, so it is
            // swapped for d separately. For example, "Quyết định" becomes "Quyet dinh".
            string text = System.Text.RegularExpressions.Regex.Replace((documentType ?? "").Normalize(System.Text.NormalizationForm.FormD), "\\p{IsCombiningDiacriticalMarks}+", string.Empty).Replace('đ', 'd').Replace('Đ', 'D');
            // Runs of whitespace collapse to a single space before trimming and upper-casing. This
            // lets spacing and case variants reach the same text.
            text = System.Text.RegularExpressions.Regex.Replace(text, "\\s+", " ").Trim().ToUpperInvariant();
            // The match is anchored at both ends: one of the four names, an optional "(CA BIET)"
            // suffix, and an optional trailing colon. "Quyết định (cá biệt):" becomes "QUYET DINH
            // (CA BIET):" and matches. "Quyết định số 5" does not match, because extra words break
            // the anchor.
            return System.Text.RegularExpressions.Regex.IsMatch(text, "^(NGHI QUYET|QUYET DINH|QUY CHE|QUY DINH)(\\s*\\(CA BIET\\))?\\s*:?$");
        }
    }

    /// <summary>
    /// Constants and reference lists for the military rule pack, plus CreateProfile. The arrays are
    /// static readonly, so the references are fixed but their elements can still be assigned.
    /// </summary>
    public static class TT68Rules
	{
		// ── Cấu hình Bảng mẫu Thông tư 68/2023/TT-BQP ──
		public const string ProfileId = "PROFILE_TT68_BQP";
		public const string Name = "Văn bản Quân đội";
		public const string Source = "Thông tư số 68/2023/TT-BQP ngày 25/9/2023 của Bộ trưởng Bộ Quốc phòng";
		public const string Description = "Quy định công tác văn thư trong Bộ Quốc phòng";

		// Ký hiệu kết thúc văn bản
		public const string EndOfDocumentMark = "./.";

		/// <summary>
		/// Longer phrases come before shorter ones they contain. For example, "HỎA TỐC HẸN GIỜ"
		/// precedes "HỎA TỐC" and "THƯỢNG KHẨN" precedes "KHẨN".
		/// </summary>
		public static readonly string[] UrgencyLevels = new string[]
		{
			"HỎA TỐC HẸN GIỜ",
			"HỎA TỐC",
			"THƯỢNG KHẨN",
			"KHẨN"
		};

		/// <summary>
		/// Box sizes are held as display text with units and are not parsed into numbers in this
		/// class.
		/// </summary>
		public const string UrgencyBoxSizeThuongKhan = "40 mm x 8 mm";
		public const string UrgencyBoxSizeHoaToc = "30 mm x 8 mm";
		public const string UrgencyBoxSizeKhan = "20 mm x 8 mm";

		/// <summary>
		/// Two entries differ only by letter case, so a case-sensitive lookup accepts either
		/// spelling.
		/// </summary>
		public static readonly string[] IntendedSecurityLevels = new string[]
		{
			"TuM",
			"TUM",
			"TM",
			"M"
		};

		public const string MandatorySigningInkColor = "Xanh";
		public const float DigitalStampDigitizedSizeMm = 23f;
		public const string DigitalStampFormat = ".png";
		public const string IncomingStampRelativePosition = "UnderDocumentDate";
		public const string DigitalCopyPdfVersionMin = "1.4";
		public const int DigitalCopyMinResolutionDpi = 200;
		public const string DigitalCopyColorMode = "Color";
		public const int DigitalCopyScalePercentage = 100;
		public const float DigitalCopyMetadataFontSizePt = 10f;
		public const string MilitaryOfficeNoSlashPrefix = "Văn phòng ";

		public static readonly string[] MilitaryRanks = new string[]
		{
			"Đại tướng",
			"Thượng tướng",
			"Trung tướng",
			"Thiếu tướng",
			"Đại tá",
			"Thượng tá",
			"Trung tá",
			"Thiếu tá",
			"Đại úy",
			"Thượng úy",
			"Trung úy",
			"Thiếu úy"
		};

		// Mẫu văn bản hành chính và pháp lý
		public static readonly string[] AdministrativeDocumentTypes = new string[]
		{
			"Nghị quyết (cá biệt)",
			"Quyết định (cá biệt)",
			"Chỉ thị",
			"Quy chế",
			"Quy định",
			"Thông cáo",
			"Thông báo",
			"Hướng dẫn",
			"Chương trình",
			"Kế hoạch",
			"Phương án",
			"Đề án",
			"Dự án",
			"Báo cáo",
			"Biên bản",
			"Tờ trình",
			"Hợp đồng",
			"Công văn",
			"Công điện",
			"Bản ghi nhớ",
			"Bản thỏa thuận",
			"Giấy ủy quyền",
			"Giấy mời",
			"Giấy giới thiệu",
			"Giấy nghỉ phép",
			"Phiếu gửi",
			"Phiếu chuyển",
			"Phiếu báo",
			"Thư công"
		};

		// Loại bản sao (Sao y, Sao lục, Trích sao)
		public static readonly string[] CopyTypes = new string[]
		{
			"Sao y",
			"Sao lục",
			"Trích sao"
		};

		/// <summary>
		/// Upper-case forms of the CopyTypes entries, in the same order.
		/// </summary>
		public static readonly string[] CopyPaperTypes = new string[]
		{
			"SAO Y",
			"SAO LỤC",
			"TRÍCH SAO"
		};

		// Ngoại lệ viết hoa danh từ địa lý đơn tiếng (Sông Hồng, Sông Đáy)
		public static readonly string[] SingleSyllableGeographicNames = new string[]
		{
			"Sông Hồng",
			"Sông Đáy",
			"Sông Lô",
			"Hồ Tây",
			"Hồ Gươm",
			"Núi Cốc",
			"Cửa Lò",
			"Bến Nghé",
			"Buôn Hồ",
			"Buôn Đôn",
			"Bản Keo"
		};

		public static readonly string[] SpecialAdminUnits = new string[]
		{
			"Thành phố Hồ Chí Minh"
		};

		public static readonly string[] HistoricalGeographicNames = new string[]
		{
			"Thủ đô Hà Nội",
			"Kinh thành Thăng Long",
			"Kinh đô Huế",
			"Cố đô Hoa Lư",
			"Tổ quốc Việt Nam"
		};

		public static readonly string[] SpecialMilitaryOrganizations = new string[]
		{
			"Quân ủy Trung ương",
			"Văn phòng Trung ương Đảng",
			"Ban Chấp hành Trung ương Đảng Cộng sản Việt Nam",
			"Bộ Quốc phòng",
			"Bộ Tổng Tham mưu",
			"Tổng cục Chính trị"
		};

		// Viết hoa chức vụ lãnh đạo thủ trưởng trong quân đội
		public static readonly string[] MilitaryLeadershipPrefixes = new string[]
		{
			"Thủ trưởng Bộ Tư lệnh",
			"Thủ trưởng Ban Giám đốc",
			"Thủ trưởng Ban Giám hiệu",
			"Thủ trưởng Bộ Chỉ huy",
			"Lãnh đạo"
		};

		// Chức danh địa vị chức vụ cao cấp nhà nước
		public static readonly string[] StateLeadershipTitles = new string[]
		{
			"Tổng Bí thư",
			"Ủy viên Bộ Chính trị",
			"Thường trực Ban Bí thư",
			"Bí thư Trung ương Đảng",
			"Ủy viên Ban Chấp hành Trung ương Đảng",
			"Chủ tịch Quốc hội",
			"Phó Chủ tịch Quốc hội",
			"Chủ tịch nước",
			"Phó Chủ tịch nước",
			"Thủ tướng Chính phủ",
			"Phó Thủ tướng Chính phủ",
			"Chánh án Toà án nhân dân tối cao",
			"Viện trưởng Viện Kiểm sát nhân dân tối cao"
		};

		// Danh hiệu thi đua cao quý
		public static readonly string[] StateHonors = new string[]
		{
			"Anh hùng Lao động",
			"Anh hùng Lực lượng vũ trang nhân dân",
			"Bà mẹ Việt Nam Anh hùng",
			"Nhà giáo Ưu tú",
			"Nhà giáo Nhân dân",
			"Nghệ sĩ Ưu tú",
			"Nghệ sĩ Nhân dân",
			"Thầy thuốc Ưu tú",
			"Thầy thuốc Nhân dân"
		};

		// Huân chương, Huy chương
		public static readonly string[] MedalTypes = new string[]
		{
			"Huân chương Sao vàng",
			"Huân chương Lao động",
			"Huân chương Kháng chiến",
			"Huân chương Hữu nghị",
			"Huân chương Hồ Chí Minh",
			"Huân chương Quân công",
			"Huân chương Chiến công",
			"Huân chương Bảo vệ Tổ quốc",
			"Huy chương Quân kỳ quyết thắng",
			"Huy chương Chiến sĩ vẻ vang",
			"Huy chương Chiến sĩ nở hoa thắng trận"
		};

		// Viết hoa từ phân loại thứ tự phần mục chương
		public static readonly string[] CitationUppercaseElements = new string[]
		{
			"Điều",
			"Tiểu mục",
			"Mục",
			"Chương",
			"Phần"
		};

		/// <summary>
		/// Citation words kept lower case, in contrast to CitationUppercaseElements.
		/// </summary>
		public static readonly string[] CitationLowercaseElements = new string[]
		{
			"điểm",
			"khoản"
		};

		public static readonly string[] SpecialPromulgationAuthorities = new string[]
		{
			"Thủ trưởng Bộ Quốc phòng",
			"Thủ trưởng Bộ Tổng Tham mưu",
			"Thủ trưởng Tổng cục Chính trị"
		};

		public const string CircularSignAuthority = "KT. BỘ TRƯỞNG";
		public const string CircularSignTitle = "THỨ TRƯỞNG";
		public const string CircularSignerRankAndName = "Thượng tướng Lê Huy Vịnh";
		public const string SuperiorAgencyGeneralStaff = "QUÂN ĐỘI NHÂN DÂN VIỆT NAM";
		/// <summary>
		/// Held as a float fraction, so 1f / 3f is about 0.333. The issuing-agency underline range
		/// runs from about 0.333 to 0.5.
		/// </summary>
		public const float SubjectExcerptUnderlineRatio = 1f / 3f;
		public const float IssuingAgencyUnderlineRatioMin = 1f / 3f;
		public const float IssuingAgencyUnderlineRatioMax = 1f / 2f;
		public const string CityAbbreviationPrefix = "TP.";
		public const float DigitizedStampMetadataFontSizePt = 10f;
		public const bool AllowAcademicTitleInAdministrativeDocs = false;

		// Metadata fields from phần mềm E-docOutgoing
		public static readonly string[] EdocOutgoingMetadataFields = new string[]
		{
			"FileCode",
			"DocOrdinal",
			"TypeName",
			"CodeNumber",
			"CodeNotation",
			"IssuedDate",
			"OrganName",
			"Subject",
			"Language",
			"PageAmount",
			"Description",
			"SignerInfo",
			"To",
			"Priority",
			"IssuedAmount",
			"DueDate"
		};

		// Nhóm tên loại xuất bản phẩm (báo, tạp chí, tập san, bản tin)
		public static readonly string[] PressTypeNames = new string[]
		{
			"báo",
			"tạp chí",
			"tập san",
			"bản tin"
		};

		// Từ viết tắt tên loại văn bản
		public static readonly Dictionary<string, string> DocTypeAbbreviations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Nghị quyết", "NQ" },
			{ "Quyết định", "QĐ" },
			{ "Chỉ thị", "CT" },
			{ "Quy chế", "QC" },
			{ "Quy định", "QyĐ" },
			{ "Thông cáo", "TC" },
			{ "Thông báo", "TB" },
			{ "Hướng dẫn", "HD" },
			{ "Chương trình", "CTr" },
			{ "Kế hoạch", "KH" },
			{ "Phương án", "PA" },
			{ "Đề án", "ĐA" },
			{ "Dự án", "DA" },
			{ "Báo cáo", "BC" },
			{ "Biên bản", "BB" },
			{ "Tờ trình", "TTr" },
			{ "Hợp đồng", "HĐ" },
			{ "Công điện", "CĐ" },
			{ "Bản ghi nhớ", "BGN" },
			{ "Bản thỏa thuận", "BTT" },
			{ "Giấy ủy quyền", "GUQ" },
			{ "Giấy công tác", "GCT" },
			{ "Giấy mời", "GM" },
			{ "Giấy giới thiệu", "GGT" },
			{ "Giấy nghỉ phép", "GNP" },
			{ "Phiếu gửi", "PG" },
			{ "Phiếu chuyển", "PC" },
			{ "Phiếu báo", "PB" }
		};

		// Ký hiệu loại bản sao
		public static readonly Dictionary<string, string> CopyTypeAbbreviations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Bản sao y", "SY" },
			{ "Bản sao lục", "SL" },
			{ "Bản trích sao", "TrS" }
		};

		// Từ khóa trạng thái dự thảo
		public static readonly string[] DraftIndicators = new string[]
		{
			"DỰ THẢO",
			"DỰ THẢO LẦN"
		};

		public static readonly string[] CirculationScopes = new string[]
		{
			"XEM XONG TRẢ LẠI",
			"LƯU HÀNH NỘI BỘ"
		};

		public const int MaxOverlappingSheets = 5;
		public const int MaxRetainDossierYears = 2;
		public const int ArchiveTransferDeadlineConstructionMonths = 3;
		public const int ArchiveTransferDeadlineGeneralYears = 1;
		public const int MinRetentionPeriodForArchivingYears = 5;
		public const int ArchivingAdvanceNoticeDays = 30;
		/// <summary>
		/// The start is month 12, day 15 and the end is month 12, day 14. The start therefore falls
		/// after the end within the same month.
		/// </summary>
		public const int AnnualReportCutoffStartMonth = 12;
		public const int AnnualReportCutoffStartDay = 15;
		public const int AnnualReportCutoffEndMonth = 12;
		public const int AnnualReportCutoffEndDay = 14;
		public const int CentralConferenceWordThreshold = 11;
		public const string RecipientSuperiorFirstLine = "- Như trên;";
		public const string SubClauseTietPrefix = "- ";
		public const string SubClauseTieuTietPrefix = "+ ";

		/// <summary>
		/// Returns a new profile on each call; no instance is cached or shared. Typography is set
		/// before the styles and Apply runs last, because Apply copies the typography spacing into
		/// the body roles and fills nulls in the header roles.
		/// </summary>
		public static ProfileModel CreateProfile()
        {
            var profile = new ProfileModel(ProfileId, RulePackType.TT68_2023_BQP, Name, Source, Description);
            profile.Typography.FontName = "Times New Roman";
            profile.Typography.BodySizePt = 14f;
            profile.Typography.LineSpacingRule = LineSpacingType.Multiple;
            profile.Typography.LineSpacingValue = 1.15f;
            profile.Typography.SpacingBeforePt = 0f;
            profile.Typography.SpacingAfterPt = 6f;
            // Carried into every body-layout style by Apply only where that style has no indent of
            // its own.
            profile.Typography.FirstLineIndentMm = 10f;
            profile.Typography.Alignment = AlignmentType.Justify;

            profile.PageSetup.PaperSizeName = "A4";
            profile.PageSetup.Orientation = PaperOrientation.Portrait;
            profile.PageSetup.MarginTopMm = 20f;
            profile.PageSetup.MarginBottomMm = 20f;
            // The left margin is twice the right; the duplex values swap the two. MirrorMargins
            // stays false.
            profile.PageSetup.MarginLeftMm = 30f;
            profile.PageSetup.MarginRightMm = 15f;
            profile.PageSetup.DuplexMarginLeftMm = 15f;
            profile.PageSetup.DuplexMarginRightMm = 30f;
            profile.PageSetup.MirrorMargins = false;

            profile.PageNumber.SizePt = 14f;
            profile.PageNumber.Position = PageNumberPosition.TopCenter;
            profile.PageNumber.DistanceFromTopMm = 10f;
            profile.PageNumber.CenterVerticallyInTopMargin = true;
            // Numbering sits centered in the top margin and is suppressed on the first page.
            profile.PageNumber.HideFirstPage = true;

            profile.TablePreset.HeaderFontSizePt = 14f;
            profile.TablePreset.HeaderBold = true;
            profile.TablePreset.BodyFontSizePt = 14f;
            profile.TablePreset.CellPaddingTopMm = 1.5f;
            profile.TablePreset.CellPaddingBottomMm = 1.5f;
            profile.TablePreset.CellPaddingLeftMm = 2f;
            profile.TablePreset.CellPaddingRightMm = 2f;

			// Each indexer assignment replaces any entry the ProfileModel constructor may already
			// hold for that role.
			var styles = profile.ComponentStyles;
			styles[SemanticRole.NationalHeader] = new ComponentStyle(SemanticRole.NationalHeader, 13f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
			styles[SemanticRole.Motto] = new ComponentStyle(SemanticRole.Motto, 13f, true, false, AlignmentType.Center, UnderlineRuleType.SolidFullWidth);
			styles[SemanticRole.SuperiorAgency] = new ComponentStyle(SemanticRole.SuperiorAgency, 13f, false, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
			styles[SemanticRole.IssuingAgency] = new ComponentStyle(SemanticRole.IssuingAgency, 13f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
			styles[SemanticRole.DocumentNumber] = new ComponentStyle(SemanticRole.DocumentNumber, 13f, false, false, AlignmentType.Center, UnderlineRuleType.None);
			styles[SemanticRole.DocumentDate] = new ComponentStyle(SemanticRole.DocumentDate, 13f, false, true, AlignmentType.Center, UnderlineRuleType.None);
			styles[SemanticRole.DocumentType] = new ComponentStyle(SemanticRole.DocumentType, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true, FirstLineIndentMm = 0f };
			styles[SemanticRole.SubjectExcerpt] = new ComponentStyle(SemanticRole.SubjectExcerpt, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None) { FirstLineIndentMm = 0f };
			// Because SpacingBeforePt is already 6 here, Apply leaves it and does not apply the 0
			// pt default other header roles get.
			styles[SemanticRole.DispatchSubject] = new ComponentStyle(SemanticRole.DispatchSubject, 12f, false, false, AlignmentType.Center, UnderlineRuleType.None) { SpacingBeforePt = 6f };
			// LegalGround is a body-layout role, so Apply overwrites this SpacingAfterPt with
			// Max(6, 6) = 6. Resolve later decides its italic per document type.
			styles[SemanticRole.LegalGround] = new ComponentStyle(SemanticRole.LegalGround, 14f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { SpacingAfterPt = 6f, FirstLineIndentMm = 10f };
			styles[SemanticRole.BodyText] = new ComponentStyle(SemanticRole.BodyText, 14f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10f, SpacingAfterPt = 6f, LineSpacingRule = LineSpacingType.Multiple, LineSpacingValue = 1.15f };
			styles[SemanticRole.PartHeader] = new ComponentStyle(SemanticRole.PartHeader, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = false };
			styles[SemanticRole.ChapterHeader] = new ComponentStyle(SemanticRole.ChapterHeader, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = false };
			styles[SemanticRole.SectionHeader] = new ComponentStyle(SemanticRole.SectionHeader, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None) { FirstLineIndentMm = 0f, SpacingBeforePt = 6f, SpacingAfterPt = 6f };
			styles[SemanticRole.ArticleTitle] = new ComponentStyle(SemanticRole.ArticleTitle, 14f, true, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10f };
			styles[SemanticRole.ClauseText] = new ComponentStyle(SemanticRole.ClauseText, 14f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10f, SpacingAfterPt = 6f, LineSpacingRule = LineSpacingType.Multiple, LineSpacingValue = 1.15f };
			styles[SemanticRole.PointText] = new ComponentStyle(SemanticRole.PointText, 14f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10f, SpacingAfterPt = 6f, LineSpacingRule = LineSpacingType.Multiple, LineSpacingValue = 1.15f };
			styles[SemanticRole.SignAuthority] = new ComponentStyle(SemanticRole.SignAuthority, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
			styles[SemanticRole.SignTitle] = new ComponentStyle(SemanticRole.SignTitle, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
			styles[SemanticRole.SignerName] = new ComponentStyle(SemanticRole.SignerName, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsTitleCase = true };
			styles[SemanticRole.SignRankName] = new ComponentStyle(SemanticRole.SignRankName, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None);
			styles[SemanticRole.DirectRecipient] = new ComponentStyle(SemanticRole.DirectRecipient, 14f, false, false, AlignmentType.Center, UnderlineRuleType.None);
			styles[SemanticRole.RecipientHeader] = new ComponentStyle(SemanticRole.RecipientHeader, 12f, true, true, AlignmentType.Left, UnderlineRuleType.None);
			styles[SemanticRole.RecipientItem] = new ComponentStyle(SemanticRole.RecipientItem, 11f, false, false, AlignmentType.Left, UnderlineRuleType.None);
			styles[SemanticRole.UrgencyIndicator] = new ComponentStyle(SemanticRole.UrgencyIndicator, 13f, true, false, AlignmentType.Center, UnderlineRuleType.None) { HasBorderBox = true, IsUppercase = true };
			styles[SemanticRole.SecurityIndicator] = new ComponentStyle(SemanticRole.SecurityIndicator, 13f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
			styles[SemanticRole.CirculationScope] = new ComponentStyle(SemanticRole.CirculationScope, 13f, true, false, AlignmentType.Center, UnderlineRuleType.None) { HasBorderBox = true, IsUppercase = true };
			styles[SemanticRole.DraftIndicator] = new ComponentStyle(SemanticRole.DraftIndicator, 13f, true, false, AlignmentType.Center, UnderlineRuleType.None) { HasBorderBox = true, IsUppercase = true };
			styles[SemanticRole.CreatorSymbol] = new ComponentStyle(SemanticRole.CreatorSymbol, 11f, false, false, AlignmentType.Left, UnderlineRuleType.None);
			// The object initializer runs after the constructor, so the final underline is
			// SolidFullCell, not the None passed as an argument.
			styles[SemanticRole.ContactInfo] = new ComponentStyle(SemanticRole.ContactInfo, 12f, false, false, AlignmentType.Left, UnderlineRuleType.None) { UnderlineRule = UnderlineRuleType.SolidFullCell };
			styles[SemanticRole.AppendixTitle] = new ComponentStyle(SemanticRole.AppendixTitle, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None);
			styles[SemanticRole.CopyPaper] = new ComponentStyle(SemanticRole.CopyPaper, 14f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
			styles[SemanticRole.CopyElectronic] = new ComponentStyle(SemanticRole.CopyElectronic, 10f, false, false, AlignmentType.Right, UnderlineRuleType.None);
			// Must come after all styles are assigned. Roles added after this call would not
			// receive spacing overrides or null defaults.
			ComponentLayoutDefaults.Apply(profile);

			return profile;
		}
	}
}
