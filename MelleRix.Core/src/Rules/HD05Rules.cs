/*
 * Builds the formatting profile for Party documents. CreateProfile constructs a new ProfileModel
 * under the PROFILE_DANG id and the HD05_VPTW rule pack. It fills the typography, page setup, page
 * number and table preset sections, then stores a ComponentStyle for each semantic role this
 * standard formats. ComponentLayoutDefaults.Apply runs once on the filled profile, and the
 * finished profile is returned to the caller.
 */
using MelleRix.Core.Enums;
using MelleRix.Core.Models;

namespace MelleRix.Core.Rules
{
    /// <summary>
    /// HD05-HD/VPTW ngày 27/5/2026 — Hướng dẫn thể thức & kỹ thuật trình bày VB Đảng.
    /// </summary>
    public static class HD05Rules
    {
        /// <summary>
        /// The id, rule-pack value and three texts below go together into the ProfileModel
        /// constructor. The id differs from the one in ND30Rules, so the two profiles can be told
        /// apart by it.
        /// </summary>
        public const string ProfileId = "PROFILE_DANG";
        public const string Name = "Văn bản của Đảng";
        public const string Source = "Hướng dẫn số 05-HD/VPTW ngày 27/5/2026 của Văn phòng Trung ương Đảng";
        public const string Description = "Chuẩn thể thức và kỹ thuật trình bày văn bản của Đảng Cộng sản Việt Nam";

        /// <summary>
        /// Each call constructs a new profile from fixed literals, so every call yields a profile
        /// with the same settings.
        /// </summary>
        public static ProfileModel CreateProfile()
        {
            var profile = new ProfileModel(ProfileId, RulePackType.HD05_VPTW, Name, Source, Description);

            profile.Typography.FontName = "Times New Roman";
            profile.Typography.BodySizePt = 14.0f;
            // Exactly with 20 gives every body line a fixed 20 pt height whatever the 14 pt text
            // size. ND30Rules instead uses a Multiple rule, which scales with the text.
            profile.Typography.LineSpacingRule = LineSpacingType.Exactly;
            profile.Typography.LineSpacingValue = 20.0f;
            profile.Typography.SpacingBeforePt = 0.0f;
            profile.Typography.SpacingAfterPt = 6.0f;
            profile.Typography.FirstLineIndentMm = 10.0f;
            profile.Typography.Alignment = AlignmentType.Justify;

            profile.PageSetup.PaperSizeName = "A4";
            profile.PageSetup.Orientation = PaperOrientation.Portrait;
            // On A4 paper (210 by 297 mm), these margins leave a text area 165 mm wide (210 − 30 −
            // 15) and 257 mm tall (297 − 20 − 20).
            profile.PageSetup.MarginTopMm = 20.0f;
            profile.PageSetup.MarginBottomMm = 20.0f;
            profile.PageSetup.MarginLeftMm = 30.0f;
            profile.PageSetup.MarginRightMm = 15.0f;
            // The duplex values are the left and right margins swapped (15 left, 30 right), while
            // MirrorMargins stays false. ND30Rules leaves these duplex fields unset.
            profile.PageSetup.DuplexMarginLeftMm = 15.0f;
            profile.PageSetup.DuplexMarginRightMm = 30.0f;
            profile.PageSetup.MirrorMargins = false;

            profile.PageNumber.SizePt = 14.0f;
            profile.PageNumber.Position = PageNumberPosition.TopCenter;
            // The 10 mm top distance is half of the 20 mm top margin.
            profile.PageNumber.DistanceFromTopMm = 10.0f;
            profile.PageNumber.HideFirstPage = true;

            // Table header and body text keep the 14 pt body size, whereas ND30Rules lowers table
            // text to 13 pt.
            profile.TablePreset.HeaderFontSizePt = 14.0f;
            profile.TablePreset.HeaderBold = true;
            profile.TablePreset.BodyFontSizePt = 14.0f;
            profile.TablePreset.CellPaddingTopMm = 1.5f;
            profile.TablePreset.CellPaddingBottomMm = 1.5f;
            profile.TablePreset.CellPaddingLeftMm = 2.0f;
            profile.TablePreset.CellPaddingRightMm = 2.0f;

            // Alias to the profile's style collection. Each assignment below keys a ComponentStyle
            // by a SemanticRole and passes that same role as the style's first argument, so key
            // and argument must be kept matching when editing.
            var styles = profile.ComponentStyles;

            // Constructor arguments are role, size, two flags, alignment and underline rule, and
            // initializer properties are set after the constructor runs. PartyHeader stands where
            // ND30Rules has the national header and motto. It shares the 15 pt size only with
            // DocumentType.
            styles[SemanticRole.PartyHeader] = new ComponentStyle(SemanticRole.PartyHeader, 15.0f, true, false, AlignmentType.Center, UnderlineRuleType.SolidFullWidth) { IsUppercase = true };
            styles[SemanticRole.SuperiorAgency] = new ComponentStyle(SemanticRole.SuperiorAgency, 14.0f, false, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            styles[SemanticRole.IssuingAgency] = new ComponentStyle(SemanticRole.IssuingAgency, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            styles[SemanticRole.DocumentNumber] = new ComponentStyle(SemanticRole.DocumentNumber, 14.0f, false, false, AlignmentType.Center, UnderlineRuleType.None);
            styles[SemanticRole.DocumentDate] = new ComponentStyle(SemanticRole.DocumentDate, 14.0f, false, true, AlignmentType.Center, UnderlineRuleType.None);
            // DocumentType and SubjectExcerpt force a zero first-line indent, so their centred
            // lines do not pick up the 10 mm body indent.
            styles[SemanticRole.DocumentType] = new ComponentStyle(SemanticRole.DocumentType, 15.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true, FirstLineIndentMm = 0.0f };
            styles[SemanticRole.SubjectExcerpt] = new ComponentStyle(SemanticRole.SubjectExcerpt, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { FirstLineIndentMm = 0.0f };
            // DispatchSubject, RecipientItem and CirculationScope use 12 pt, below the 14 pt body
            // size.
            styles[SemanticRole.DispatchSubject] = new ComponentStyle(SemanticRole.DispatchSubject, 12.0f, false, true, AlignmentType.Center, UnderlineRuleType.None);
            // LegalGround is the only role in this profile given a Prefix, a dash followed by a
            // space.
            styles[SemanticRole.LegalGround] = new ComponentStyle(SemanticRole.LegalGround, 14.0f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { Prefix = "- ", FirstLineIndentMm = 10.0f, SpacingAfterPt = 6.0f };
            // BodyText, ClauseText and PointText repeat Typography's 20 pt exact spacing, 6 pt
            // spacing after and 10 mm indent in their own style values. Changing Typography alone
            // therefore leaves these three styles unchanged.
            styles[SemanticRole.BodyText] = new ComponentStyle(SemanticRole.BodyText, 14.0f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10.0f, SpacingAfterPt = 6.0f, LineSpacingRule = LineSpacingType.Exactly, LineSpacingValue = 20.0f };
            styles[SemanticRole.PartHeader] = new ComponentStyle(SemanticRole.PartHeader, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None);
            styles[SemanticRole.ChapterHeader] = new ComponentStyle(SemanticRole.ChapterHeader, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None);
            styles[SemanticRole.SectionHeader] = new ComponentStyle(SemanticRole.SectionHeader, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { FirstLineIndentMm = 0.0f, SpacingBeforePt = 6.0f, SpacingAfterPt = 6.0f };
            styles[SemanticRole.ArticleTitle] = new ComponentStyle(SemanticRole.ArticleTitle, 14.0f, true, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10.0f };
            styles[SemanticRole.ClauseText] = new ComponentStyle(SemanticRole.ClauseText, 14.0f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10.0f, SpacingAfterPt = 6.0f, LineSpacingRule = LineSpacingType.Exactly, LineSpacingValue = 20.0f };
            styles[SemanticRole.PointText] = new ComponentStyle(SemanticRole.PointText, 14.0f, false, false, AlignmentType.Justify, UnderlineRuleType.None) { FirstLineIndentMm = 10.0f, SpacingAfterPt = 6.0f, LineSpacingRule = LineSpacingType.Exactly, LineSpacingValue = 20.0f };
            styles[SemanticRole.SignAuthority] = new ComponentStyle(SemanticRole.SignAuthority, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            styles[SemanticRole.SignTitle] = new ComponentStyle(SemanticRole.SignTitle, 14.0f, false, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            // SignerName sets IsTitleCase rather than IsUppercase, unlike the authority and title
            // lines above it.
            styles[SemanticRole.SignerName] = new ComponentStyle(SemanticRole.SignerName, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsTitleCase = true };
            styles[SemanticRole.DirectRecipient] = new ComponentStyle(SemanticRole.DirectRecipient, 14.0f, false, true, AlignmentType.Center, UnderlineRuleType.None);
            // RecipientHeader is left-aligned with a SolidFullWidth underline here, while
            // ND30Rules gives it no underline.
            styles[SemanticRole.RecipientHeader] = new ComponentStyle(SemanticRole.RecipientHeader, 14.0f, false, false, AlignmentType.Left, UnderlineRuleType.SolidFullWidth);
            styles[SemanticRole.RecipientItem] = new ComponentStyle(SemanticRole.RecipientItem, 12.0f, false, false, AlignmentType.Left, UnderlineRuleType.None);
            styles[SemanticRole.UrgencyIndicator] = new ComponentStyle(SemanticRole.UrgencyIndicator, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            styles[SemanticRole.SecurityIndicator] = new ComponentStyle(SemanticRole.SecurityIndicator, 14.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            styles[SemanticRole.CirculationScope] = new ComponentStyle(SemanticRole.CirculationScope, 12.0f, true, false, AlignmentType.Center, UnderlineRuleType.None) { IsUppercase = true };
            // The constructor receives UnderlineRuleType.None, but the initializer then assigns
            // SolidFullCell to UnderlineRule. Because it runs after the constructor, that later
            // value is the one the property keeps.
            styles[SemanticRole.ContactInfo] = new ComponentStyle(SemanticRole.ContactInfo, 10.0f, false, false, AlignmentType.Left, UnderlineRuleType.None) { UnderlineRule = UnderlineRuleType.SolidFullCell };
            // Only this profile defines a DraftIndicator style; ND30Rules adds none.
            styles[SemanticRole.DraftIndicator] = new ComponentStyle(SemanticRole.DraftIndicator, 14.0f, false, true, AlignmentType.Center, UnderlineRuleType.None);
            styles[SemanticRole.CreatorSymbol] = new ComponentStyle(SemanticRole.CreatorSymbol, 11.0f, false, false, AlignmentType.Left, UnderlineRuleType.None);

            // Runs only after every role above has its style, so it works on the complete
            // collection. Calling it earlier would apply it to a partial set.
            ComponentLayoutDefaults.Apply(profile);

            return profile;
        }
    }
}
