/*
 * Builds the formatting profile for administrative documents. CreateProfile constructs a new
 * ProfileModel under the PROFILE_HANH_CHINH id and the ND30_2020 rule pack. It sets the
 * typography, page, page-number and table sections, then stores a ComponentStyle for each semantic
 * role this standard formats. ComponentLayoutDefaults.Apply is called once on the filled profile
 * before it is returned. The structure mirrors HD05Rules, but it uses a national header and motto
 * instead of a party header, 13 pt agency and table text, and multiple rather than exact line
 * spacing.
 */
using MelleRix.Core.Enums;
using MelleRix.Core.Models;

namespace MelleRix.Core.Rules
{
    /// <summary>
    /// ND30/2020 &amp; Phụ lục IV — Quy tắc trình bày văn bản hành chính.
    /// </summary>
    public static class ND30Rules
    {
        /// <summary>
        /// The id, rule-pack value and texts are passed together into the ProfileModel constructor.
        /// The id differs from PROFILE_DANG, so this profile can be told apart from the HD05Rules
        /// one.
        /// </summary>
        public const string ProfileId = "PROFILE_HANH_CHINH";
        public const string Name = "Văn bản Hành chính";
        public const string Source = "Nghị định số 30/2020/NĐ-CP ngày 05/3/2020 của Chính phủ";
        public const string Description = "Chuẩn thể thức và kỹ thuật trình bày văn bản hành chính Nhà nước và Doanh nghiệp";

        /// <summary>
        /// Each call constructs a new profile from fixed literals, so repeated calls give profiles
        /// with equal settings.
        /// </summary>
        public static ProfileModel CreateProfile()
        {
            var profile = new ProfileModel(ProfileId, RulePackType.ND30_2020, Name, Source, Description);

            profile.Typography.FontName = "Times New Roman";
            profile.Typography.BodySizePt = 14.0f;
            // Multiple with 1.15 makes the line height 1.15 times single spacing, so it follows
            // the text size rather than the fixed 20 pt height used in HD05Rules.
            profile.Typography.LineSpacingRule = LineSpacingType.Multiple;
            profile.Typography.LineSpacingValue = 1.15f;
            profile.Typography.SpacingBeforePt = 0.0f;
            profile.Typography.SpacingAfterPt = 6.0f;
            profile.Typography.FirstLineIndentMm = 10.0f;
            profile.Typography.Alignment = AlignmentType.Justify;

            profile.PageSetup.PaperSizeName = "A4";
            profile.PageSetup.Orientation = PaperOrientation.Portrait;
            // On A4 paper (210 by 297 mm), these margins leave a 165 mm wide (210 − 30 − 15) by
            // 257 mm tall (297 − 20 − 20) text area, the same as HD05Rules.
            profile.PageSetup.MarginTopMm = 20.0f;
            profile.PageSetup.MarginBottomMm = 20.0f;
            profile.PageSetup.MarginLeftMm = 30.0f;
            profile.PageSetup.MarginRightMm = 15.0f;
            // No duplex margins are assigned here, so those fields keep whatever value PageSetup
            // starts with.
            profile.PageSetup.MirrorMargins = false;

            profile.PageNumber.SizePt = 14.0f;
            profile.PageNumber.Position = PageNumberPosition.TopCenter;
            // The 10 mm top distance is half the 20 mm top margin, and the first page's number is
            // hidden as in HD05Rules.
            profile.PageNumber.DistanceFromTopMm = 10.0f;
            profile.PageNumber.HideFirstPage = true;

            // Table header and body text are 13 pt, one point below the 14 pt size used for
            // paragraphs.
            profile.TablePreset.HeaderFontSizePt = 13.0f;
            profile.TablePreset.HeaderBold = true;
            profile.TablePreset.BodyFontSizePt = 13.0f;
            profile.TablePreset.CellPaddingTopMm = 1.5f;
            profile.TablePreset.CellPaddingBottomMm = 1.5f;
            profile.TablePreset.CellPaddingLeftMm = 2.0f;
            profile.TablePreset.CellPaddingRightMm = 2.0f;

            // Alias to the profile's style collection. Each key must match the role passed as the
            // style's first argument.
            var styles = profile.ComponentStyles;

            // NationalHeader and Motto take the top position that PartyHeader holds in HD05Rules.
            // Here the SolidFullWidth underline belongs to Motto.
            styles[SemanticRole.NationalHeader] = new ComponentStyle(SemanticRole.NationalHeader, 13.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            styles[SemanticRole.Motto] = new ComponentStyle(SemanticRole.Motto, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.SolidFullWidth);
            // Agency, number and national header lines use 13 pt, where HD05Rules sets its agency
            // and number lines at 14 pt.
            styles[SemanticRole.SuperiorAgency] = new ComponentStyle(SemanticRole.SuperiorAgency, 13.0f, false, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            styles[SemanticRole.IssuingAgency] = new ComponentStyle(SemanticRole.IssuingAgency, 13.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            styles[SemanticRole.DocumentNumber] = new ComponentStyle(SemanticRole.DocumentNumber, 13.0f, false, false, AlignmentType.Center, UnderlineRuleType.None);
            styles[SemanticRole.DocumentDate] = new ComponentStyle(SemanticRole.DocumentDate, 14.0f, false, true, AlignmentType.Center, UnderlineRuleType.None);
            // DocumentType is 14 pt here against 15 pt in HD05Rules. Both it and SubjectExcerpt
            // force a zero first-line indent so their centred lines ignore the 10 mm body indent.
            styles[SemanticRole.DocumentType] = new ComponentStyle(SemanticRole.DocumentType, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true, FirstLineIndentMm = 0.0f };
            styles[SemanticRole.SubjectExcerpt] = new ComponentStyle(SemanticRole.SubjectExcerpt, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { FirstLineIndentMm = 0.0f };
            // DispatchSubject adds 6 pt spacing before and has its second flag false, where
            // HD05Rules sets that flag true.
            styles[SemanticRole.DispatchSubject] = new ComponentStyle(SemanticRole.DispatchSubject, 12.0f, false, false, AlignmentType.Center, UnderlineRuleType.None) { SpacingBeforePt = 6.0f };
            // LegalGround has no Prefix here, unlike HD05Rules, and its second flag is true.
            styles[SemanticRole.LegalGround] = new ComponentStyle(SemanticRole.LegalGround, 14.0f, false, true, AlignmentType.Justify, UnderlineRuleType.None) { SpacingAfterPt = 6.0f, FirstLineIndentMm = 10.0f };
            // BodyText, ClauseText and PointText copy the 1.15 multiple spacing, 6 pt after and 10
            // mm indent into their own style values, so editing Typography alone does not change
            // them.
            styles[SemanticRole.BodyText] = new ComponentStyle(SemanticRole.BodyText, 14.0f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10.0f, SpacingAfterPt = 6.0f, LineSpacingRule = LineSpacingType.Multiple, LineSpacingValue = 1.15f };
            styles[SemanticRole.PartHeader] = new ComponentStyle(SemanticRole.PartHeader, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = false };
            styles[SemanticRole.ChapterHeader] = new ComponentStyle(SemanticRole.ChapterHeader, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = false };
            styles[SemanticRole.SectionHeader] = new ComponentStyle(SemanticRole.SectionHeader, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { FirstLineIndentMm = 0.0f, SpacingBeforePt = 6.0f, SpacingAfterPt = 6.0f };
            styles[SemanticRole.ArticleTitle] = new ComponentStyle(SemanticRole.ArticleTitle, 14.0f, true, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10.0f };
            styles[SemanticRole.ClauseText] = new ComponentStyle(SemanticRole.ClauseText, 14.0f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10.0f, SpacingAfterPt = 6.0f, LineSpacingRule = LineSpacingType.Multiple, LineSpacingValue = 1.15f };
            styles[SemanticRole.PointText] = new ComponentStyle(SemanticRole.PointText, 14.0f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10.0f, SpacingAfterPt = 6.0f, LineSpacingRule = LineSpacingType.Multiple, LineSpacingValue = 1.15f };
            styles[SemanticRole.SignAuthority] = new ComponentStyle(SemanticRole.SignAuthority, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            // SignTitle has its first flag true, where HD05Rules sets it false. SignerName again
            // uses IsTitleCase.
            styles[SemanticRole.SignTitle] = new ComponentStyle(SemanticRole.SignTitle, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            styles[SemanticRole.SignerName] = new ComponentStyle(SemanticRole.SignerName, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsTitleCase = true };
            styles[SemanticRole.DirectRecipient] = new ComponentStyle(SemanticRole.DirectRecipient, 14.0f, false, false, AlignmentType.Center, UnderlineRuleType.None);
            // RecipientHeader drops from 14 pt in HD05Rules to 12 pt and has no underline.
            // RecipientItem is 11 pt against 12 pt there.
            styles[SemanticRole.RecipientHeader] = new ComponentStyle(SemanticRole.RecipientHeader, 12.0f, true, true, AlignmentType.Left, UnderlineRuleType.None);
            styles[SemanticRole.RecipientItem] = new ComponentStyle(SemanticRole.RecipientItem, 11.0f, false, false, AlignmentType.Left, UnderlineRuleType.None);
            // UrgencyIndicator and CirculationScope are the only roles with HasBorderBox set, and
            // no HD05Rules style sets it.
            styles[SemanticRole.UrgencyIndicator] = new ComponentStyle(SemanticRole.UrgencyIndicator, 13.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { HasBorderBox = true, IsUppercase = true };
            styles[SemanticRole.SecurityIndicator] = new ComponentStyle(SemanticRole.SecurityIndicator, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            styles[SemanticRole.CirculationScope] = new ComponentStyle(SemanticRole.CirculationScope, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { HasBorderBox = true, IsUppercase = true };
            // The initializer runs after the constructor, so UnderlineRule ends as SolidFullCell
            // rather than the None passed in.
            styles[SemanticRole.ContactInfo] = new ComponentStyle(SemanticRole.ContactInfo, 11.0f, false, false, AlignmentType.Left, UnderlineRuleType.None) { UnderlineRule = UnderlineRuleType.SolidFullCell };
            // CreatorSymbol is right-aligned here but left-aligned in HD05Rules. This profile adds
            // no DraftIndicator style.
            styles[SemanticRole.CreatorSymbol] = new ComponentStyle(SemanticRole.CreatorSymbol, 11.0f, false, false, AlignmentType.Right, UnderlineRuleType.None);

            // Called last, after every role has its style, so it works on the complete collection
            // rather than a partial one.
            ComponentLayoutDefaults.Apply(profile);

            return profile;
        }
    }
}
