/*
 * Picks a formatting rule pack for Vietnamese official documents and layers a user's saved
 * typography and margin choices onto that pack's profile. It also guesses the pack from sample
 * text and sorts paragraphs into semantic roles. Every path that changes the active profile ends
 * in ApplyPersonalizationToProfile, which overwrites sizes, spacing, indents and margins in the
 * profile's styles in place. DetectRulePackDetailed splits the text into a head block and the
 * rest, turns head signals into per-pack scores, and returns the winner with confidence, evidence
 * and warnings. ClassifyParagraph and GetComponentStyle both read the current active profile, so
 * their results follow the latest profile switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Personalization;
using MelleRix.Core.Serialization;
using MelleRix.Core.Interfaces;
using MelleRix.Core.Common;

namespace MelleRix.Core.Rules
{
    /// <summary>
    /// Holds two pieces of mutable state, the active profile and the personalization, and keeps
    /// them in step. Switching packs records the pack in the personalization and reapplies it.
    /// Replacing the personalization rebuilds the profile for the current pack.
    /// </summary>
    public class RuleEngine : IRuleEngine
    {
        /// <summary>
        /// Profile whose styles are edited in place by ApplyPersonalizationToProfile.
        /// ClassifyParagraph reads its RulePack to decide whether rank lines before the signer name
        /// are recognized.
        /// </summary>
        private ProfileModel _activeProfile;
        /// <summary>
        /// User settings that supply per-pack margins and typography. SetActiveProfile writes the
        /// chosen pack back into its ActiveRulePack.
        /// </summary>
        private UserPersonalization _personalization;
        
        public ProfileModel ActiveProfile => _activeProfile;
        public UserPersonalization Personalization => _personalization;

        /// <summary>
        /// Loads saved personalization through a JsonProfileRepository built with a null argument.
        /// If loading throws or returns null, the default personalization is used instead. The
        /// profile always starts from the ND30 pack, and personalization is applied last because it
        /// needs both fields set.
        /// </summary>
        public RuleEngine()
        {
            try
            {
                var repo = new MelleRix.Core.Serialization.JsonProfileRepository(null);
                _personalization = repo.LoadPersonalization() ?? UserPersonalization.CreateDefault();
            }
            catch
            {
                _personalization = UserPersonalization.CreateDefault();
            }
            _activeProfile = ND30Rules.CreateProfile();
            ApplyPersonalizationToProfile();
        }

        /// <summary>
        /// Null arguments fall back to the ND30 profile and the default personalization, so both
        /// fields are non-null before ApplyPersonalizationToProfile runs.
        /// </summary>
        public RuleEngine(ProfileModel profile, UserPersonalization personalization)
        {
            _activeProfile = profile ?? ND30Rules.CreateProfile();
            _personalization = personalization ?? UserPersonalization.CreateDefault();
            ApplyPersonalizationToProfile();
        }

        /// <summary>
        /// Maps a free-form profile id to a pack by upper-cased substring tests, checked in a fixed
        /// order where the first hit wins. The order matters: "CONGDOAN" also contains "DOAN", so
        /// the trade-union test must come before the youth-union test or it would pick HD29. An id
        /// that matches nothing, such as "ABC", falls back to ND30. A null or empty id leaves
        /// everything unchanged and skips reapplying personalization.
        /// </summary>
        public void SetActiveProfile(string profileId)
        {
            if (string.IsNullOrEmpty(profileId)) return;

            string upper = profileId.ToUpperInvariant();
            if (upper.Contains("CDVN") || upper.Contains("QD933") || upper.Contains("CONGDOAN"))
            {
                _activeProfile = CongDoanRules.CreateProfile();
            }
            else if (upper.Contains("CAND") || upper.Contains("CONG_AN") || upper.Contains("BCA"))
            {
                _activeProfile = CANDRules.CreateProfile();
            }
            else if (upper.Contains("DOAN") || upper.Contains("HD29") || upper.Contains("TWDTN") || upper.Contains("YOUTH"))
            {
                _activeProfile = HD29Rules.CreateProfile();
            }
            else if (upper.Contains("DANG") || upper.Contains("HD05") || upper.Contains("05HD"))
            {
                _activeProfile = HD05Rules.CreateProfile();
            }
            else if (upper.Contains("TT68") || upper.Contains("BQP") || upper.Contains("MILITARY"))
            {
                _activeProfile = TT68Rules.CreateProfile();
            }
            else
            {
                _activeProfile = ND30Rules.CreateProfile();
            }

            // Stores the resolved pack rather than the raw id, so ActiveRulePack names the pack
            // actually built. The user's overrides for that pack are then applied to the new
            // profile.
            _personalization.ActiveRulePack = _activeProfile.RulePack;
            ApplyPersonalizationToProfile();
        }

        /// <summary>
        /// Same mapping as the string overload, but keyed by enum. Any value not listed, including
        /// ND30_2020 itself, builds the ND30 profile. The passed value is written to ActiveRulePack
        /// as given.
        /// </summary>
        public void SetActiveProfile(RulePackType rulePack)
        {
            switch (rulePack)
            {
                case RulePackType.HD05_VPTW:
                    _activeProfile = HD05Rules.CreateProfile();
                    break;
                case RulePackType.TT68_2023_BQP:
                    _activeProfile = TT68Rules.CreateProfile();
                    break;
                case RulePackType.HD29_TWDTN:
                    _activeProfile = HD29Rules.CreateProfile();
                    break;
                case RulePackType.CAND_TT26_BCA:
                    _activeProfile = CANDRules.CreateProfile();
                    break;
                case RulePackType.CONGDOAN_QD933_TLD:
                    _activeProfile = CongDoanRules.CreateProfile();
                    break;
                default:
                    _activeProfile = ND30Rules.CreateProfile();
                    break;
            }
            _personalization.ActiveRulePack = rulePack;
            ApplyPersonalizationToProfile();
        }

        /// <summary>
        /// A null argument is ignored. Otherwise the new personalization replaces the old one, and
        /// the profile is recreated through SetActiveProfile for the current pack before the new
        /// settings are applied.
        /// </summary>
        public void UpdatePersonalization(UserPersonalization personalization)
        {
            if (personalization != null)
            {
                _personalization = personalization;
                if (_activeProfile != null)
                {
                    SetActiveProfile(_activeProfile.RulePack);
                }
            }
        }

        /// <summary>
        /// Copies the personalization's settings for the active pack into the profile in a fixed
        /// order: body size, line spacing, page margins, the four body-text roles, the four heading
        /// roles, then the administrative header, recipient and signature roles. Sizes or margins
        /// of zero or below mean "keep the pack's value". Later steps can overwrite earlier ones.
        /// BodyText size, bold and italic are set both in the body-role loop and again near the end
        /// from the same fields.
        /// </summary>
        private void ApplyPersonalizationToProfile()
        {
            if (_activeProfile == null || _personalization == null) return;

            // Both lookups are keyed by the profile's own pack, so switching packs picks up that
            // pack's saved margins and typography. Either may be null, and each later block that
            // uses them checks for that.
            var activeMargins = _personalization.GetActiveMargins(_activeProfile.RulePack);
            var activeTypo = _personalization.GetActiveTypography(_activeProfile.RulePack);

            // The body size also drives the table preset's header and body fonts, so tables follow
            // the body text size. A size of 0 leaves the pack defaults.
            if (activeTypo != null && activeTypo.SizeThanBai > 0)
            {
                _activeProfile.Typography.BodySizePt = activeTypo.SizeThanBai;
                if (_activeProfile.TablePreset != null)
                {
                    _activeProfile.TablePreset.HeaderFontSizePt = activeTypo.SizeThanBai;
                    _activeProfile.TablePreset.BodyFontSizePt = activeTypo.SizeThanBai;
                }
            }

            // The saved line spacing is text such as "Exactly 18pt" or "1.5 lines". It replaces
            // the profile value only when TryParseLineSpacing accepts it, so an empty or malformed
            // string keeps the pack's spacing.
            if (activeMargins != null &&
                TryParseLineSpacing(activeMargins.LineSpacingRule, out var profileLineSpacingRule, out var profileLineSpacingValue))
            {
                _activeProfile.Typography.LineSpacingRule = profileLineSpacingRule;
                _activeProfile.Typography.LineSpacingValue = profileLineSpacingValue;
            }

            // Cập nhật lề trang tùy chỉnh cá nhân
            if (activeMargins != null && _activeProfile.PageSetup != null)
            {
                // Each margin is overridden separately and only when positive. A saved 0 for one
                // side keeps the pack's value for that side while the other sides still change.
                if (activeMargins.MarginTopMm > 0) _activeProfile.PageSetup.MarginTopMm = activeMargins.MarginTopMm;
                if (activeMargins.MarginBottomMm > 0) _activeProfile.PageSetup.MarginBottomMm = activeMargins.MarginBottomMm;
                if (activeMargins.MarginLeftMm > 0) _activeProfile.PageSetup.MarginLeftMm = activeMargins.MarginLeftMm;
                if (activeMargins.MarginRightMm > 0) _activeProfile.PageSetup.MarginRightMm = activeMargins.MarginRightMm;
            }

            // Cập nhật các thuộc tính riêng lẻ cho tất cả SemanticRole của Typography
            var bodyRoles = new[] { SemanticRole.BodyText, SemanticRole.ClauseText, SemanticRole.PointText, SemanticRole.LegalGround };
            // Spreads the profile-wide line spacing, which may now be the user's, onto every
            // body-text role. A role the profile has no style for is skipped.
            foreach (var role in bodyRoles)
            {
                var style = _activeProfile.GetComponentStyle(role);
                if (style != null)
                {
                    style.LineSpacingRule = _activeProfile.Typography.LineSpacingRule;
                    style.LineSpacingValue = _activeProfile.Typography.LineSpacingValue;
                    // Indent and spacing-after come from the margin settings only when
                    // UseCustomParagraph is on. Otherwise each role keeps its pack's indent and
                    // spacing.
                    if (activeMargins != null && _personalization.UseCustomParagraph)
                    {
                        // "FirstLineIndentCm" is stored in centimeters; values of 50 or more are
                        // treated as hundredths of a centimeter and scaled down before converting to millimeters.
                        float firstLineIndentMm = activeMargins.FirstLineIndentCm;
                        if (firstLineIndentMm >= 50f) firstLineIndentMm /= 100f;
                        // Worked through: 1.27 stays 1.27 and becomes 12.7 mm, while 127 is first
                        // divided to 1.27 and also becomes 12.7 mm. A negative value leaves the
                        // role's indent untouched.
                        if (firstLineIndentMm >= 0f) style.FirstLineIndentMm = firstLineIndentMm * 10f;
                        float spaceAfter = activeMargins.SpacingAfterPt;
                        // A negative spacing is ignored. Zero is accepted and sets the space after
                        // the paragraph to 0 pt.
                        if (spaceAfter >= 0) style.SpacingAfterPt = spaceAfter;
                        // The BodyText values are copied back to the profile's Typography, so
                        // profile-wide readers see the same indent and spacing as the BodyText
                        // style.
                        if ((role == SemanticRole.BodyText) && style.FirstLineIndentMm.HasValue)
                            _activeProfile.Typography.FirstLineIndentMm = style.FirstLineIndentMm.Value;
                        if ((role == SemanticRole.BodyText) && style.SpacingAfterPt.HasValue)
                            _activeProfile.Typography.SpacingAfterPt = style.SpacingAfterPt.Value;
                    }
                    // All four body roles take the body size. LegalGround keeps the bold and
                    // italic set by its pack, while the other three take the user's body bold and
                    // italic.
                    if (activeTypo != null && activeTypo.SizeThanBai > 0)
                    {
                        style.SizePt = activeTypo.SizeThanBai;
                        if (role != SemanticRole.LegalGround)
                        {
                            style.Bold = activeTypo.BoldThanBai;
                            style.Italic = activeTypo.ItalicThanBai;
                        }
                    }
                }
            }

            // Cập nhật cỡ chữ title và vocative headers
            if (activeTypo != null && activeTypo.SizeThanBai > 0)
            {
                // Part, chapter, section and article headings are all set to the body size, except
                // the HD29 part header handled below.
                var titleRoles = new[] { SemanticRole.PartHeader, SemanticRole.ChapterHeader, SemanticRole.SectionHeader, SemanticRole.ArticleTitle };
                foreach (var role in titleRoles)
                {
                    // In the HD29 pack the part header stays at least one point above the body
                    // size. With a body of 14 and a current part size of 13, the candidate is
                    // max(15, 13) = 15; with a current size of 16 it stays 16. The result passes
                    // through LegalFontSizeStandards.EnsureLegalInteger before being stored.
                    if (role == SemanticRole.PartHeader && _activeProfile.RulePack == RulePackType.HD29_TWDTN)
                    {
                        var partHeaderStyle = _activeProfile.GetComponentStyle(role);
                        partHeaderStyle.SizePt = LegalFontSizeStandards.EnsureLegalInteger(
                            RulePackType.HD29_TWDTN,
                            role,
                            Math.Max(activeTypo.SizeThanBai + 1f, partHeaderStyle.SizePt));
                    }
                    else
                    {
                        _activeProfile.GetComponentStyle(role).SizePt = activeTypo.SizeThanBai;
                    }
                }
            }

            // Ép cỡ chữ header hành chính nếu người dùng có tùy chỉnh size
            if (activeTypo != null && _activeProfile.ComponentStyles != null)
            {
                // For the header roles below, each size field above 0 overrides the size, bold and
                // italic of the matching style. Apart from DispatchSubject, a role absent from
                // ComponentStyles stays absent. The national header size also applies to the party
                // header, so both header kinds share one setting.
                if (activeTypo.SizeQuocHieu > 0)
                {
                    if (_activeProfile.ComponentStyles.ContainsKey(SemanticRole.NationalHeader))
                    {
                        _activeProfile.ComponentStyles[SemanticRole.NationalHeader].SizePt = activeTypo.SizeQuocHieu;
                        _activeProfile.ComponentStyles[SemanticRole.NationalHeader].Bold = activeTypo.BoldQuocHieu;
                        _activeProfile.ComponentStyles[SemanticRole.NationalHeader].Italic = activeTypo.ItalicQuocHieu;
                    }
                    if (_activeProfile.ComponentStyles.ContainsKey(SemanticRole.PartyHeader))
                    {
                        _activeProfile.ComponentStyles[SemanticRole.PartyHeader].SizePt = activeTypo.SizeQuocHieu;
                        _activeProfile.ComponentStyles[SemanticRole.PartyHeader].Bold = activeTypo.BoldQuocHieu;
                        _activeProfile.ComponentStyles[SemanticRole.PartyHeader].Italic = activeTypo.ItalicQuocHieu;
                    }
                }

                if (activeTypo.SizeTieuNgu > 0 && _activeProfile.ComponentStyles.ContainsKey(SemanticRole.Motto))
                {
                    _activeProfile.ComponentStyles[SemanticRole.Motto].SizePt = activeTypo.SizeTieuNgu;
                    _activeProfile.ComponentStyles[SemanticRole.Motto].Bold = activeTypo.BoldTieuNgu;
                    _activeProfile.ComponentStyles[SemanticRole.Motto].Italic = activeTypo.ItalicTieuNgu;
                }

                // The agency size covers both the issuing and the superior agency. Only the size
                // is copied to the superior agency; its bold and italic stay as the pack set them.
                if (activeTypo.SizeCoQuan > 0)
                {
                    if (_activeProfile.ComponentStyles.ContainsKey(SemanticRole.IssuingAgency))
                    {
                        _activeProfile.ComponentStyles[SemanticRole.IssuingAgency].SizePt = activeTypo.SizeCoQuan;
                        _activeProfile.ComponentStyles[SemanticRole.IssuingAgency].Bold = activeTypo.BoldCoQuan;
                        _activeProfile.ComponentStyles[SemanticRole.IssuingAgency].Italic = activeTypo.ItalicCoQuan;
                    }
                    if (_activeProfile.ComponentStyles.ContainsKey(SemanticRole.SuperiorAgency))
                    {
                        _activeProfile.ComponentStyles[SemanticRole.SuperiorAgency].SizePt = activeTypo.SizeCoQuan;
                    }
                }

                if (activeTypo.SizeSoKyHieu > 0 && _activeProfile.ComponentStyles.ContainsKey(SemanticRole.DocumentNumber))
                {
                    _activeProfile.ComponentStyles[SemanticRole.DocumentNumber].SizePt = activeTypo.SizeSoKyHieu;
                    _activeProfile.ComponentStyles[SemanticRole.DocumentNumber].Bold = activeTypo.BoldSoKyHieu;
                    _activeProfile.ComponentStyles[SemanticRole.DocumentNumber].Italic = activeTypo.ItalicSoKyHieu;
                }

                if (activeTypo.SizeDiaDanh > 0 && _activeProfile.ComponentStyles.ContainsKey(SemanticRole.DocumentDate))
                {
                    _activeProfile.ComponentStyles[SemanticRole.DocumentDate].SizePt = activeTypo.SizeDiaDanh;
                    _activeProfile.ComponentStyles[SemanticRole.DocumentDate].Bold = activeTypo.BoldDiaDanh;
                    _activeProfile.ComponentStyles[SemanticRole.DocumentDate].Italic = activeTypo.ItalicDiaDanh;
                }

                if (activeTypo.SizeTenLoai > 0 && _activeProfile.ComponentStyles.ContainsKey(SemanticRole.DocumentType))
                {
                    _activeProfile.ComponentStyles[SemanticRole.DocumentType].SizePt = activeTypo.SizeTenLoai;
                    _activeProfile.ComponentStyles[SemanticRole.DocumentType].Bold = activeTypo.BoldTenLoai;
                    _activeProfile.ComponentStyles[SemanticRole.DocumentType].Italic = activeTypo.ItalicTenLoai;
                }

                if (activeTypo.SizeTrichYeu > 0 && _activeProfile.ComponentStyles.ContainsKey(SemanticRole.SubjectExcerpt))
                {
                    _activeProfile.ComponentStyles[SemanticRole.SubjectExcerpt].SizePt = activeTypo.SizeTrichYeu;
                    _activeProfile.ComponentStyles[SemanticRole.SubjectExcerpt].Bold = activeTypo.BoldTrichYeu;
                    _activeProfile.ComponentStyles[SemanticRole.SubjectExcerpt].Italic = activeTypo.ItalicTrichYeu;
                }

                // DispatchSubject is the one role created when missing: a new centered,
                // non-underlined style is added with the user's size, bold and italic.
                if (activeTypo.SizeTrichYeuCongVan > 0)
                {
                    if (_activeProfile.ComponentStyles.ContainsKey(SemanticRole.DispatchSubject))
                    {
                        _activeProfile.ComponentStyles[SemanticRole.DispatchSubject].SizePt = activeTypo.SizeTrichYeuCongVan;
                        _activeProfile.ComponentStyles[SemanticRole.DispatchSubject].Bold = activeTypo.BoldTrichYeuCongVan;
                        _activeProfile.ComponentStyles[SemanticRole.DispatchSubject].Italic = activeTypo.ItalicTrichYeuCongVan;
                    }
                    else
                    {
                        _activeProfile.ComponentStyles[SemanticRole.DispatchSubject] = new ComponentStyle(SemanticRole.DispatchSubject, activeTypo.SizeTrichYeuCongVan, activeTypo.BoldTrichYeuCongVan, activeTypo.ItalicTrichYeuCongVan, AlignmentType.Center, UnderlineRuleType.None);
                    }
                }

                if (activeTypo.SizeThanBai > 0 && _activeProfile.ComponentStyles.ContainsKey(SemanticRole.BodyText))
                {
                    _activeProfile.ComponentStyles[SemanticRole.BodyText].SizePt = activeTypo.SizeThanBai;
                    _activeProfile.ComponentStyles[SemanticRole.BodyText].Bold = activeTypo.BoldThanBai;
                    _activeProfile.ComponentStyles[SemanticRole.BodyText].Italic = activeTypo.ItalicThanBai;
                }

                if (activeTypo.SizeNoiNhan > 0 && _activeProfile.ComponentStyles.ContainsKey(SemanticRole.RecipientItem))
                {
                    _activeProfile.ComponentStyles[SemanticRole.RecipientItem].SizePt = activeTypo.SizeNoiNhan;
                    _activeProfile.ComponentStyles[SemanticRole.RecipientItem].Bold = activeTypo.BoldNoiNhan;
                    _activeProfile.ComponentStyles[SemanticRole.RecipientItem].Italic = activeTypo.ItalicNoiNhan;
                }

                // The signature size applies to four roles. Signer name and rank line also take
                // bold and italic, while the authority line and sign title take only the size.
                if (activeTypo.SizeChuKy > 0)
                {
                    if (_activeProfile.ComponentStyles.ContainsKey(SemanticRole.SignerName))
                    {
                        _activeProfile.ComponentStyles[SemanticRole.SignerName].SizePt = activeTypo.SizeChuKy;
                        _activeProfile.ComponentStyles[SemanticRole.SignerName].Bold = activeTypo.BoldChuKy;
                        _activeProfile.ComponentStyles[SemanticRole.SignerName].Italic = activeTypo.ItalicChuKy;
                    }
                    if (_activeProfile.ComponentStyles.ContainsKey(SemanticRole.SignRankName))
                    {
                        _activeProfile.ComponentStyles[SemanticRole.SignRankName].SizePt = activeTypo.SizeChuKy;
                        _activeProfile.ComponentStyles[SemanticRole.SignRankName].Bold = activeTypo.BoldChuKy;
                        _activeProfile.ComponentStyles[SemanticRole.SignRankName].Italic = activeTypo.ItalicChuKy;
                    }
                    if (_activeProfile.ComponentStyles.ContainsKey(SemanticRole.SignAuthority))
                    {
                        _activeProfile.ComponentStyles[SemanticRole.SignAuthority].SizePt = activeTypo.SizeChuKy;
                    }
                    if (_activeProfile.ComponentStyles.ContainsKey(SemanticRole.SignTitle))
                    {
                        _activeProfile.ComponentStyles[SemanticRole.SignTitle].SizePt = activeTypo.SizeChuKy;
                    }
                }
            }
        }

        /// <summary>
        /// Parses line-spacing text into a rule and an amount. It accepts an optional leading
        /// "Exactly", a number with a dot or comma decimal, and an optional unit of "pt", "line" or
        /// "lines", in any letter case. Traced: "Exactly 18pt" gives Exactly and 18, "18 pt" also
        /// gives Exactly, "1,5 lines" gives Multiple and 1.5, and "1" gives Single and 1. It
        /// returns false for blank or unmatched text, or for an amount that is zero, negative or
        /// infinite, such as "0 pt".
        /// </summary>
        private static bool TryParseLineSpacing(string value, out LineSpacingType rule, out float amount)
        {
            rule = LineSpacingType.Single; amount = 1f;
            if (string.IsNullOrWhiteSpace(value)) return false;
            // The pattern is anchored at both ends, so extra words around the value prevent a
            // match. Group 1 is the "Exactly" keyword, group 2 the number and group 3 the unit.
            var match = Regex.Match(value.Trim(), @"^(?:(Exactly)\s+)?(\d+(?:[.,]\d+)?)\s*(pt|lines?)?$", RegexOptions.IgnoreCase);
            // The comma is swapped for a dot and the number is parsed with the invariant culture,
            // so "1,5" reads as 1.5 whatever the machine's locale.
            if (!match.Success || !float.TryParse(match.Groups[2].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out amount) || amount <= 0f || float.IsInfinity(amount)) return false;
            // An explicit "Exactly" or a "pt" unit means a fixed point height. Otherwise an amount
            // of exactly 1 is single spacing and anything else is a multiple, so "1.15" becomes
            // Multiple 1.15.
            if (match.Groups[1].Success || match.Groups[3].Value.Equals("pt", StringComparison.OrdinalIgnoreCase)) rule = LineSpacingType.Exactly;
            else rule = amount == 1f ? LineSpacingType.Single : LineSpacingType.Multiple;
            return true;
        }

        /// <summary>
        /// Keeps only the chosen pack and drops the confidence, evidence and warnings.
        /// </summary>
        public RulePackType DetectRulePack(string sampleText)
        {
            return DetectRulePackDetailed(sampleText).RulePack;
        }

        /// <summary>
        /// Guesses which pack a document follows from its text. The head block ends at the first
        /// line that looks like a document type, a subject or salutation opener, a legal ground, a
        /// recipient list or a title line. Signals found mainly in the head feed four scores, and a
        /// few hard conflicts return early with low confidence. The CAND and trade-union packs are
        /// reached only by post-processing an ND30 or HD29 pick. Empty input returns a result with
        /// its default values plus one warning.
        /// </summary>
        public RulePackDetectionResult DetectRulePackDetailed(string sampleText)
        {
            var result = new RulePackDetectionResult();
            if (string.IsNullOrEmpty(sampleText))
            {
                result.Warnings.Add("Văn bản không có nội dung để nhận diện.");
                return result;
            }

            // Besides CR and LF, the BEL and vertical-tab control characters are also treated as
            // line breaks. Empty pieces are dropped, so "\r\n" produces no blank lines.
            string[] lines = sampleText.Split(new[] { '\r', '\n', '\u0007', '\u000B' }, StringSplitOptions.RemoveEmptyEntries);
            // Reached only when the text consists solely of separator characters, such as
            // "\r\n\r\n".
            if (lines.Length == 0)
            {
                result.Warnings.Add("Không tìm thấy dòng văn bản hợp lệ.");
                return result;
            }

            // TRÁNH NHIỄU VĂN BẢN:
            // 1. Tìm điểm chuyển từ khối đầu sang thân văn bản (Loại văn bản, V/v, Kính gửi, hoặc Loại văn bản hành chính)
            List<string> headBlockLines = new List<string>();
            List<string> bodyBlockLines = new List<string>();
            bool transitionFound = false;
            // Caps the head block: once 20 head lines are collected, the next non-blank line is
            // treated as the transition even if it matches nothing.
            int maxHeadLinesToCheck = 20;

            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                // Lines of only spaces survive RemoveEmptyEntries, so they are trimmed and skipped
                // here.
                if (string.IsNullOrEmpty(t)) continue;

                if (!transitionFound)
                {
                    // The transition line itself goes to the body list, not the head, so a title
                    // line never counts toward head signals. The second test works on
                    // diacritic-free text and is anchored at the line start, so lines opening with
                    // "V/V", "VE VIEC", "KINH GUI", "CAN CU", "THEO" or "NOI NHAN" end the head
                    // block.
                    bool isTransition = RegexPatterns.DocumentType.IsMatch(t) ||
                                        Regex.IsMatch(ConvertToUnsigned(t).Trim(), @"^(?:V\s*/\s*V\b|VE\s+VIEC\b|KINH\s+(?:GUI|TRINH)\b|CAN CU\b|THUC HIEN\b|THEO\b|NOI NHAN\b)", RegexOptions.IgnoreCase) ||
                                        IsDocumentTitleLine(t) ||
                                        headBlockLines.Count >= maxHeadLinesToCheck;
                    if (isTransition)
                    {
                        transitionFound = true;
                        bodyBlockLines.Add(t);
                    }
                    else
                    {
                        headBlockLines.Add(t);
                    }
                }
                else
                {
                    bodyBlockLines.Add(t);
                }
            }

            // Head text is checked twice. The raw text goes through the RegexPatterns tests. The
            // diacritic-free, upper-cased text goes through plain substring lists, so accented and
            // unaccented spellings both match those lists.
            string headStr = string.Join("\n", headBlockLines);
            string headNorm = ConvertToUnsigned(headStr).ToUpperInvariant();
            // The whole text, not only the head, is normalized for the weak military hints, such
            // as commander titles, that may appear anywhere.
            string fullNorm = ConvertToUnsigned(sampleText).ToUpperInvariant();

            // 2. Phát hiện dấu hiệu ở KHỐI ĐẦU (Primary, Trọng số cao nhất)
            bool hasNationalHeaderHead = RegexPatterns.NationalHeader.IsMatch(headStr) ||
                                         RegexPatterns.Motto.IsMatch(headStr) ||
                                         headNorm.Contains("CONG HOA XA HOI CHU NGHIA VIET NAM") ||
                                         headNorm.Contains("DOC LAP - TU DO");

            bool hasPartyHeaderHead = RegexPatterns.PartyHeader.IsMatch(headStr) ||
                                      headNorm.Contains("DANG CONG SAN VIET NAM");

            // Military organs in the head are found by pattern or by a list of unaccented names
            // and abbreviations. Any one substring is enough.
            bool hasMilitaryOrganHead = RegexPatterns.MilitaryAgency.IsMatch(headStr) ||
                                        headNorm.Contains("BO QUOC PHONG") ||
                                        headNorm.Contains("BO CHQS") || headNorm.Contains("BAN CHQS") || headNorm.Contains("BAN CHI HUY QUAN SU") ||
                                        headNorm.Contains("BO CHI HUY QUAN SU") || headNorm.Contains("BCHQS") || headNorm.Contains("BCH QUAN SU") ||
                                        headNorm.Contains("CHQS") || headNorm.Contains("QUAN KHU") || headNorm.Contains("QUAN DOAN") ||
                                        headNorm.Contains("QUAN CHUNG") || headNorm.Contains("BO TU LENH") ||
                                        headNorm.Contains("BO DOI BIEN PHONG") || headNorm.Contains("BCHBDBP") || headNorm.Contains("BDBP") ||
                                        headNorm.Contains("DON BIEN PHONG") || headNorm.Contains("DAN QUAN TU VE") || headNorm.Contains("DQTV") ||
                                        headNorm.Contains("LLVT") || headNorm.Contains("LUC LUONG VU TRANG");

            // Military number symbols, such as "/QD-BCH" or "-BQP" in the document number, count
            // only when they appear in the head.
            bool hasMilitaryNumberSymbolHead = RegexPatterns.MilitaryNumberSymbol.IsMatch(headStr) ||
                                               headNorm.Contains("-BCH") || headNorm.Contains("/KH-BCH") || headNorm.Contains("/QD-BCH") ||
                                               headNorm.Contains("/CV-BCH") || headNorm.Contains("-BQP");

            // 3. Phát hiện dấu hiệu TỔ CHỨC ĐOÀN (Trọng số đặc thù quản lý văn bản của Đoàn)
            bool hasYouthUnionHeader = RegexPatterns.YouthUnionHeader.IsMatch(headStr) ||
                                       headNorm.Contains("DOAN TNCS HO CHI MINH") ||
                                       headNorm.Contains("DOAN THANH NIEN CONG SAN HO CHI MINH");

            // Youth-union agency and number symbol come only from patterns, with no substring
            // fallback.
            bool hasYouthUnionAgency = RegexPatterns.YouthUnionAgency.IsMatch(headStr);

            bool hasYouthUnionNumberSymbol = RegexPatterns.YouthUnionNumberSymbol.IsMatch(headStr);

            // A head line made only of "***" once spaces and tabs are removed, such as "* * *", is
            // a youth-union hint. It scores only alongside another youth-union sign.
            bool hasYouthUnionPhoBienDash = false;
            foreach (var l in headBlockLines)
            {
                string clean = l.Replace(" ", "").Replace("\t", "");
                if (clean == "***")
                {
                    hasYouthUnionPhoBienDash = true;
                    break;
                }
            }

            // The youth-union head flag combines header, agency and number symbol. The "***" line
            // is not part of it.
            bool hasYouthUnionHead = hasYouthUnionHeader || hasYouthUnionAgency || hasYouthUnionNumberSymbol;

            // 4. Phát hiện dấu hiệu cơ quan Đảng, HĐND, UBND ở KHỐI ĐẦU (Trọng số đặc thù hành chính Nhà nước)
            bool hasPartyOrgHead = RegexPatterns.PartyAgency.IsMatch(headStr) ||
                                   headNorm.Contains("DANG BO") || headNorm.Contains("CHI BO") ||
                                   headNorm.Contains("CHI UY") || headNorm.Contains("DANG UY") || headNorm.Contains("TINH UY") ||
                                   headNorm.Contains("HUYEN UY") || headNorm.Contains("THANH UY") || headNorm.Contains("QUAN UY") ||
                                   headNorm.Contains("THI UY") || headNorm.Contains("BAN BI THU") || headNorm.Contains("BO CHINH TRI") ||
                                   headNorm.Contains("BAN TO CHUC") || headNorm.Contains("BAN TUYEN GIAO") ||
                                   headNorm.Contains("UY BAN KIEM TRA") || headNorm.Contains("VAN PHONG TRUNG UONG DANG");

            // Nếu có dấu hiệu Đoàn mà không có tiêu đề Đảng,
            // chỉ giữ dấu hiệu cơ quan Đảng khi có cấp ủy/tổ chức Đảng rõ ràng.
            if (hasYouthUnionHead && !hasPartyHeaderHead && !RegexPatterns.PartyHeader.IsMatch(headStr))
            {
                // With youth-union signs and no party header, generic party-office words such as
                // "BAN TUYEN GIAO" are dropped. The party-organ flag survives only if a party
                // committee or cell name is present. Such words then neither score for HD05 nor
                // trigger the state-versus-party conflict.
                bool hasStrongPartyAgency = headNorm.Contains("DANG UY") || headNorm.Contains("DANG BO") ||
                                            headNorm.Contains("CHI BO") || headNorm.Contains("TINH UY") ||
                                            headNorm.Contains("HUYEN UY") || headNorm.Contains("THANH UY") || headNorm.Contains("QUAN UY") ||
                                            headNorm.Contains("THI UY");
                if (!hasStrongPartyAgency)
                {
                    hasPartyOrgHead = false;
                }
            }

            // An administrative organ counts only when three conditions hold. First, there are no
            // youth-union signs or there is a national header. Second, the agency pattern or one
            // of the state-organ substrings is present. Third, no military organ was found. The
            // "BO " route does not count when "BO QUOC PHONG" is present, so the defence ministry
            // stays a military sign.
            bool hasAdminOrgHead = (!hasYouthUnionHead || hasNationalHeaderHead) &&
                                   (RegexPatterns.AdminAgency.IsMatch(headStr) ||
                                    headNorm.Contains("UY BAN NHAN DAN") || headNorm.Contains("UBND") ||
                                    headNorm.Contains("HOI DONG NHAN DAN") || headNorm.Contains("HDND") ||
                                    headNorm.Contains("CHINH PHU") || headNorm.Contains("THU TUONG") ||
                                    (headNorm.Contains("BO ") && !headNorm.Contains("BO QUOC PHONG")) ||
                                    headNorm.Contains("SO ") || headNorm.Contains("CUC ")) &&
                                   !hasMilitaryOrganHead;

            // Cơ quan hành chính Nhà nước không thuộc quân đội: bỏ dấu hiệu quân sự ở khối đầu.
            if (hasAdminOrgHead && !headNorm.Contains("BO QUOC PHONG") && !headNorm.Contains("BCHQS") && !headNorm.Contains("BO CHQS") &&
                !headNorm.Contains("QUAN KHU") && !headNorm.Contains("QUAN DOAN"))
            {
                // Once the head is an administrative organ, the head military flags are cleared.
                // Only the one-point hint from elsewhere in the text can then still reach the
                // military score.
                hasMilitaryOrganHead = false;
                hasMilitaryNumberSymbolHead = false;
            }

            // Broad military hint: either head flag, or a rank, military agency pattern or
            // commander title anywhere in the text. It matters only when both head flags are
            // false, and then it adds a single point.
            bool hasMilitaryIndicator = hasMilitaryOrganHead || hasMilitaryNumberSymbolHead ||
                                        RegexPatterns.MilitaryRank.IsMatch(sampleText) ||
                                        RegexPatterns.MilitaryAgency.IsMatch(sampleText) ||
                                        fullNorm.Contains("CHI HUY TRUONG") || fullNorm.Contains("CHINH TRI VIEN") || fullNorm.Contains("THAM MUU TRUONG") ||
                                        fullNorm.Contains("BO CHQS") || fullNorm.Contains("BAN CHQS") || fullNorm.Contains("BAN CHI HUY QUAN SU");

            // Points per signal, all from the head unless noted. ND30 gets 5 for a national header
            // and 8 for an administrative organ. HD05 gets 10 for a party header and 6 for a party
            // organ. TT68 gets 10 for a military organ, 5 for a military number symbol, or 1 for
            // hints outside the head only. HD29 gets 10 for the youth header, 6 for an agency, 5
            // for a number symbol and 2 for a "***" line.
            int scoreND30 = 0;
            int scoreDangHD05 = 0;
            int scoreMilitaryTT68 = 0;
            int scoreYouthHD29 = 0;

            // ---------------------------------------------------------------------------------
            // XỬ LÝ XUNG ĐỘT HARD CONFLICTS (Khối đầu)
            // ---------------------------------------------------------------------------------
            
            // Hard-Conflict 0: Cùng lúc có Quốc hiệu CHXHCN và dấu hiệu Đoàn TNCS (không có tiêu đề Đảng)
            if (hasNationalHeaderHead && hasYouthUnionHead && !hasPartyHeaderHead)
            {
                // This conflict only adds a warning, and scoring continues. The cap on the youth
                // score further down keeps the state format in this case.
                result.Warnings.Add("Khối đầu có Quốc hiệu và tên cơ quan Đoàn: theo HD 29 (Phần II.10) văn bản dùng dấu Nhà nước hoặc liên tịch trình bày theo cơ quan chủ trì; giữ thể thức Nhà nước, hãy chọn lại quy chuẩn nếu cần.");
            }

            // Hard-Conflict 1: Cùng lúc có tiêu đề Đảng và Đoàn ở đầu trang -> trường hợp văn bản liên tịch
            // Văn bản liên tịch trình bày theo cơ quan chủ trì.
            // Phần mềm không thể tự nhận biết cơ quan chủ trì, do đó xếp vào xung đột hard và yêu cầu chọn thủ công.
            if (hasPartyHeaderHead && hasYouthUnionHeader)
            {
                // Giữ HD 05 và cảnh báo người dùng chọn thủ công nếu Đoàn chủ trì.
                result.RulePack = RulePackType.HD05_VPTW;
                // Party and youth headers together return HD05 at once with confidence 45 and no
                // scoring. This check runs before the state-versus-party one, so a head with
                // national, party and youth headers also lands here.
                result.Confidence = 45;
                result.IsConfident = false;
                result.Evidence.Add("có đồng thời tiêu đề Đảng và tiêu đề Đoàn ở khối đầu");
                result.Warnings.Add("Văn bản liên tịch Đảng - Đoàn: trình bày theo cơ quan chủ trì. Đang chọn HD 05; nếu Đoàn chủ trì, hãy chọn \"VB Đoàn (HD 29)\".");
                return result;
            }

            // Hard-Conflict 2: Cùng lúc có Quốc hiệu Nhà nước và dấu hiệu Đảng -> Không an toàn chạy quy chuẩn cứng
            if (hasNationalHeaderHead && (hasPartyHeaderHead || hasPartyOrgHead))
            {
                // A national header together with any party sign returns ND30 with confidence 25
                // and IsConfident false, and the party scores are never computed.
                result.RulePack = RulePackType.ND30_2020;
                result.Confidence = 25;
                result.IsConfident = false;
                result.Evidence.Add("có đồng thời Quốc hiệu Nhà nước và dấu hiệu Đảng ở khối đầu");
                result.Warnings.Add("Khối đầu có dấu hiệu thể thức mâu thuẫn; chạy chế độ thận trọng, không áp dụng quy chuẩn Đảng tự động.");
                return result;
            }

            // ---------------------------------------------------------------------------------
            // TÍNH ĐIỂM ƯU TIÊN CHO KHỐI ĐẦU
            // ---------------------------------------------------------------------------------
            if (hasNationalHeaderHead)
            {
                scoreND30 += 5;
                result.Evidence.Add("có Quốc hiệu/Tiêu ngữ Nhà nước ở đầu văn bản");
            }

            if (hasAdminOrgHead)
            {
                scoreND30 += 8;
                result.Evidence.Add("có cơ quan hành chính Nhà nước trong khối đầu");
            }

            if (hasPartyHeaderHead)
            {
                scoreDangHD05 += 10;
                result.Evidence.Add("có tiêu đề Đảng ở đầu văn bản");
            }

            if (hasPartyOrgHead)
            {
                scoreDangHD05 += 6;
                result.Evidence.Add("có cơ quan Đảng trong khối đầu");
            }

            if (hasMilitaryOrganHead)
            {
                scoreMilitaryTT68 += 10;
                result.Evidence.Add("có cơ quan quân sự trong khối đầu");
            }

            if (hasMilitaryNumberSymbolHead)
            {
                scoreMilitaryTT68 += 5;
                result.Evidence.Add("có số/ký hiệu quân sự trong khối đầu");
            }

            if (hasYouthUnionHeader)
            {
                scoreYouthHD29 += 10;
                result.Evidence.Add("có tiêu đề \"ĐOÀN TNCS HỒ CHÍ MINH\" ở đầu văn bản");
            }

            if (hasYouthUnionAgency)
            {
                scoreYouthHD29 += 6;
                result.Evidence.Add("có cơ quan Đoàn trong khối đầu");
            }

            if (hasYouthUnionNumberSymbol)
            {
                scoreYouthHD29 += 5;
                result.Evidence.Add("có ký hiệu số văn bản của Đoàn (TWĐTN, TĐTN, ĐTN...)");
            }

            if (hasYouthUnionPhoBienDash)
            {
                if (hasYouthUnionHead)
                {
                    scoreYouthHD29 += 2;
                    result.Evidence.Add("có dòng \"***\" dưới tên cơ quan");
                }
            }

            if (hasNationalHeaderHead)
            {
                // With a national header, ND30 has at least 5 while the youth score is capped at
                // 4, so HD29 can never win when a national header is present. For example, youth
                // header plus agency would be 16 but becomes 4.
                scoreYouthHD29 = Math.Min(scoreYouthHD29, 4);
            }

            // Dấu hiệu quân sự chỉ nằm ngoài khối đầu (cấp bậc, chức danh chỉ huy...) là dấu hiệu bổ trợ yếu.
            if (hasMilitaryIndicator && !hasMilitaryOrganHead && !hasMilitaryNumberSymbolHead)
            {
                // Adds only one point. A rank line in the signature of an otherwise unmarked
                // document gives TT68 a score of 1 and a warning, far below the head-based scores.
                scoreMilitaryTT68++;
                result.Warnings.Add("Dấu hiệu quân sự chỉ xuất hiện ngoài khối đầu; không dùng làm căn cứ mạnh.");
            }

            // Có Quốc hiệu và cơ quan hành chính Nhà nước (không phải Bộ Quốc phòng/Bộ CHQS): triệt tiêu điểm của quân đội.
            if (hasNationalHeaderHead)
            {
                // A national header with an administrative organ zeroes the military score when
                // the head lacks the BO QUOC PHONG, BCHQS and BO CHQS markers. This includes the
                // point from hints outside the head.
                if (hasAdminOrgHead && !headNorm.Contains("BO QUOC PHONG") && !headNorm.Contains("BCHQS") && !headNorm.Contains("BO CHQS"))
                {
                    scoreMilitaryTT68 = 0;
                }
            }

            // Quyết định Pack: Chọn pack có điểm cao nhất; nếu hòa hoặc điểm thấp thì mặc định ND30
            int maxScore = Math.Max(Math.Max(scoreND30, scoreYouthHD29), Math.Max(scoreDangHD05, scoreMilitaryTT68));
            // Holds the sum of all scores other than the highest, so several weak competitors
            // lower confidence just as one strong one does. Scores of 13, 0, 1 and 0 give maxScore
            // 13 and secondBestScore 1.
            int secondBestScore = scoreND30 + scoreDangHD05 + scoreMilitaryTT68 + scoreYouthHD29 - maxScore;

            // A non-ND30 pack wins only when its score is strictly above each of the other three.
            // Any tie for first place, and the all-zero case, falls back to ND30.
            if (scoreYouthHD29 >= maxScore && scoreYouthHD29 > scoreND30 && scoreYouthHD29 > scoreDangHD05 && scoreYouthHD29 > scoreMilitaryTT68)
            {
                result.RulePack = RulePackType.HD29_TWDTN;
            }
            else if (scoreDangHD05 >= maxScore && scoreDangHD05 > scoreND30 && scoreDangHD05 > scoreMilitaryTT68 && scoreDangHD05 > scoreYouthHD29)
            {
                result.RulePack = RulePackType.HD05_VPTW;
            }
            else if (scoreMilitaryTT68 >= maxScore && scoreMilitaryTT68 > scoreND30 && scoreMilitaryTT68 > scoreDangHD05 && scoreMilitaryTT68 > scoreYouthHD29)
            {
                result.RulePack = RulePackType.TT68_2023_BQP;
            }
            else
            {
                result.RulePack = RulePackType.ND30_2020;
            }

            // POST-PROCESSING ƯU TIÊN CAND
            // Văn bản có Quốc hiệu của cơ quan Công an mà được đề xuất chọn pack ND30 sẽ ưu tiên CAND (CAND_TT26_BCA)
            if (result.RulePack == RulePackType.ND30_2020)
            {
                // An ND30 pick with a national header becomes CAND when
                // CANDRules.IsPoliceAgencyHeader accepts the unaccented head. The ND30 score gains
                // 2, and maxScore is raised to match if needed, which can lift the confidence.
                if (hasNationalHeaderHead && CANDRules.IsPoliceAgencyHeader(headNorm))
                {
                    result.RulePack = RulePackType.CAND_TT26_BCA;
                    scoreND30 += 2;
                    maxScore = Math.Max(maxScore, scoreND30);
                    result.Evidence.Add("có cơ quan Công an (Bộ Công an, Công an tỉnh, Công an xã...) trong khối đầu");
                }
            }
            // Tổ chức Công đoàn mà được đề xuất chọn pack ND30 hoặc Đoàn TNCS sẽ ưu tiên CongDoanRules
            if (result.RulePack == RulePackType.ND30_2020 || result.RulePack == RulePackType.HD29_TWDTN)
            {
                // Runs after the police check, so a head already moved to CAND is not
                // reconsidered. The trade-union test gets the raw head lines plus
                // ConvertToUnsigned as the normalizer. Since HD29 cannot win with a national
                // header, only ND30 picks can reach CONGDOAN here.
                if (hasNationalHeaderHead && CongDoanRules.IsTradeUnionHeader(headBlockLines, ConvertToUnsigned))
                {
                    result.RulePack = RulePackType.CONGDOAN_QD933_TLD;
                    scoreND30 += 2;
                    maxScore = Math.Max(maxScore, scoreND30);
                    result.Evidence.Add("có tổ chức Công đoàn (Liên đoàn Lao động, Công đoàn cơ sở...) trong khối đầu");
                }
            }

            // Confidence starts at 55, adds 5 per point of the top score and subtracts 4 per point
            // of the others' total, capped at 100. Traced: a national header plus an
            // administrative organ gives 13 and 0, so 55 + 65 = 120, capped to 100. A lone
            // national header gives 5 and 0, so 80.
            result.Confidence = maxScore == 0 ? 0 : Math.Min(100, (55 + maxScore * 5) - (secondBestScore * 4));
            // Confidence requires a top score of at least 6 and a lead of 3 over the others'
            // total. The lone national header case scores 5 and fails the first test, so it gets a
            // warning despite a confidence of 80.
            result.IsConfident = maxScore >= 6 && (maxScore - secondBestScore) >= 3;

            if (!result.IsConfident)
            {
                result.Warnings.Add("Các dấu hiệu thể thức chưa đủ rõ hoặc đang mâu thuẫn; cần người dùng chọn quy chuẩn.");
            }

            return result;
        }

        /// <summary>
        /// Recognizes the first line of a document title after removing diacritics and
        /// upper-casing, so any letter case matches. The keyword must be the whole line or be
        /// followed by a space. "QUYET DINHS" does not match, while "Quyết định số ..." does.
        /// Detection uses it to end the head block.
        /// </summary>
        private static bool IsDocumentTitleLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            string normalized = ConvertToUnsigned(line).Trim().ToUpperInvariant();
            return normalized == "QUYET DINH" || normalized.StartsWith("QUYET DINH ") ||
                   normalized == "NGHI QUYET" || normalized.StartsWith("NGHI QUYET ") ||
                   normalized == "TO TRINH" || normalized.StartsWith("TO TRINH ") ||
                   normalized == "KE HOACH" || normalized.StartsWith("KE HOACH ") ||
                   normalized == "BAO CAO" || normalized.StartsWith("BAO CAO ") ||
                   normalized == "THONG BAO" || normalized.StartsWith("THONG BAO ") ||
                   normalized == "CHI THI" || normalized.StartsWith("CHI THI ") ||
                   normalized == "THONG TRI" || normalized.StartsWith("THONG TRI ") ||
                   normalized == "QUY DINH" || normalized.StartsWith("QUY DINH ") ||
                   normalized == "HUONG DAN" || normalized.StartsWith("HUONG DAN ") ||
                   normalized == "CONG VAN" || normalized.StartsWith("CONG VAN ") ||
                   normalized == "CONG DIEN" || normalized.StartsWith("CONG DIEN ") ||
                   normalized == "GIAY MOI" || normalized.StartsWith("GIAY MOI ") ||
                   normalized == "BIEN BAN" || normalized.StartsWith("BIEN BAN ") ||
                   normalized == "GIAY GIOI THIEU" || normalized.StartsWith("GIAY GIOI THIEU ") ||
                   normalized == "BAN DANG KY" || normalized.StartsWith("BAN DANG KY ") ||
                   normalized == "BAN CAM KET" || normalized.StartsWith("BAN CAM KET ") ||
                   normalized == "BAN KIEM DIEM" || normalized.StartsWith("BAN KIEM DIEM ") ||
                   normalized == "BAN TU KIEM DIEM" || normalized.StartsWith("BAN TU KIEM DIEM ") ||
                   normalized == "CHUONG TRINH" || normalized.StartsWith("CHUONG TRINH ") ||
                   normalized == "DE AN" || normalized.StartsWith("DE AN ");
        }

        /// <summary>
        /// Removes diacritics so text can be compared against plain ASCII keywords; for example,
        /// "Kính gửi" becomes "Kinh gui". Null or empty input returns an empty string.
        /// </summary>
        private static string ConvertToUnsigned(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Decomposition splits each accented letter into a base letter plus combining marks,
            // so the next step can delete the marks alone. For example, "ế" becomes "e" followed
            // by two marks.
            string normalizedString = text.Normalize(NormalizationForm.FormD);
            string stripped = Regex.Replace(normalizedString, @"\p{IsCombiningDiacriticalMarks}+", string.Empty);
            // "đ" and "Đ" are letters in their own right, not letters with a combining mark, so
            // decomposition leaves them and they are mapped by hand.
            return stripped.Replace('đ', 'd').Replace('Đ', 'D');
        }

        /// <summary>
        /// Assigns a semantic role to one paragraph from its text and position, and the first
        /// matching test wins. Table cells are checked against header, number, date, recipient and
        /// signature patterns regardless of position. Outside tables, header-type roles are
        /// considered only up to index 15 and legal grounds only up to index 25. Structural
        /// headings are matched anywhere, and recipient and signature roles only in the last 15
        /// positions. Null, empty or whitespace-only text is Unknown.
        /// </summary>
        public SemanticRole ClassifyParagraph(string text, int paragraphIndex, int totalParagraphs, bool isInTable)
        {
            if (string.IsNullOrEmpty(text))
                return SemanticRole.Unknown;

            string t = text.Trim();
            if (t.Length == 0)
                return SemanticRole.Unknown;

            // Phát hiện tiêu đề/tiêu ngữ/cơ quan/số/ngày tháng bên trong bảng Table 0
            if (isInTable)
            {
                if (RegexPatterns.NationalHeader.IsMatch(t))
                    return SemanticRole.NationalHeader;
                if (RegexPatterns.Motto.IsMatch(t))
                    return SemanticRole.Motto;
                if (RegexPatterns.PartyHeader.IsMatch(t))
                    return SemanticRole.PartyHeader;
                // The youth-union header is given the PartyHeader role, so it takes the same style
                // as the party header.
                if (RegexPatterns.YouthUnionHeader.IsMatch(t))
                    return SemanticRole.PartyHeader;
                // In tables both the administrative and the general number patterns count; outside
                // tables only the general one is tried.
                if (RegexPatterns.AdminNumber.IsMatch(t) || RegexPatterns.DocumentNumberGeneral.IsMatch(t))
                    return SemanticRole.DocumentNumber;
                if (RegexPatterns.DocumentDate.IsMatch(t))
                    return SemanticRole.DocumentDate;
                if (RegexPatterns.RecipientHeader.IsMatch(t))
                    return SemanticRole.RecipientHeader;
                if (RegexPatterns.RecipientItem.IsMatch(t))
                    return SemanticRole.RecipientItem;
                if (RegexPatterns.SignAuthority.IsMatch(t))
                    return SemanticRole.SignAuthority;
                if (RegexPatterns.SignPosition.IsMatch(t))
                    return SemanticRole.SignTitle;
                // A rank line counts as the signer's rank only when the active pack's traits place
                // ranks before the signer name. Otherwise such a cell falls through to TableBody.
                if (RulePackTraits.UsesRankBeforeSignerName(_activeProfile.RulePack)
                    && RegexPatterns.MilitaryRank.IsMatch(t))
                    return SemanticRole.SignRankName;

                // Any other table cell, including ordinary text inside a table, is TableBody.
                return SemanticRole.TableBody;
            }

            // Phát hiện các thành phần theo paragraph index đầu trang
            if (paragraphIndex <= 15)
            {
                if (RegexPatterns.NationalHeader.IsMatch(t))
                    return SemanticRole.NationalHeader;
                if (RegexPatterns.Motto.IsMatch(t))
                    return SemanticRole.Motto;
                if (RegexPatterns.PartyHeader.IsMatch(t))
                    return SemanticRole.PartyHeader;
                // Outside tables the youth header must also be 60 characters or shorter, so longer
                // paragraphs matching the pattern fall through to later tests.
                if (RegexPatterns.YouthUnionHeader.IsMatch(t) && t.Length <= 60)
                    return SemanticRole.PartyHeader;
                if (RegexPatterns.DocumentNumberGeneral.IsMatch(t))
                    return SemanticRole.DocumentNumber;
                if (RegexPatterns.DocumentDate.IsMatch(t))
                    return SemanticRole.DocumentDate;
                if (RegexPatterns.UrgencyIndicator.IsMatch(t))
                    return SemanticRole.UrgencyIndicator;
                if (RegexPatterns.SecurityIndicator.IsMatch(t))
                    return SemanticRole.SecurityIndicator;
                if (RegexPatterns.CirculationScope.IsMatch(t))
                    return SemanticRole.CirculationScope;
                if (RegexPatterns.DraftIndicator.IsMatch(t))
                    return SemanticRole.DraftIndicator;
                if (RegexPatterns.DocumentType.IsMatch(t))
                    return SemanticRole.DocumentType;
                if (RegexPatterns.DispatchSubject.IsMatch(t))
                    return SemanticRole.DispatchSubject;
                if (RegexPatterns.DirectRecipient.IsMatch(t))
                    return SemanticRole.DirectRecipient;
            }

            // Phát hiện các thành phần chung ở bất kỳ đâu trong thân văn bản
            if (paragraphIndex <= 25 && RegexPatterns.LegalGround.IsMatch(t))
                return SemanticRole.LegalGround;
            // Structural headings, numbered clauses and lettered points are tested before the
            // closing block. In the last positions, a line matching ClauseNumber therefore becomes
            // ClauseText even if it would also match a recipient pattern.
            if (RegexPatterns.PartHeader.IsMatch(t))
                return SemanticRole.PartHeader;
            if (RegexPatterns.ChapterHeader.IsMatch(t))
                return SemanticRole.ChapterHeader;
            if (RegexPatterns.SectionHeader.IsMatch(t))
                return SemanticRole.SectionHeader;
            if (RegexPatterns.ArticleTitle.IsMatch(t))
                return SemanticRole.ArticleTitle;
            if (RegexPatterns.ClauseNumber.IsMatch(t))
                return SemanticRole.ClauseText;
            if (RegexPatterns.PointLetter.IsMatch(t))
                return SemanticRole.PointText;

            // Phát hiện các thành phần kết thúc văn bản (Nơi nhận, Ký tên)
            if (paragraphIndex >= totalParagraphs - 15)
            {
                // The window covers the last 15 positions. With 40 paragraphs, indexes 25 and up
                // qualify. With 10 paragraphs the bound is -5, so every paragraph reaching this
                // point qualifies.
                if (RegexPatterns.RecipientHeader.IsMatch(t))
                    return SemanticRole.RecipientHeader;
                if (RegexPatterns.RecipientItem.IsMatch(t))
                    return SemanticRole.RecipientItem;
                if (RegexPatterns.SignAuthority.IsMatch(t))
                    return SemanticRole.SignAuthority;
                if (RegexPatterns.SignPosition.IsMatch(t))
                    return SemanticRole.SignTitle;
                if (RulePackTraits.UsesRankBeforeSignerName(_activeProfile.RulePack)
                    && RegexPatterns.MilitaryRank.IsMatch(t))
                    return SemanticRole.SignRankName;
            }

            // Mặc định là nội dung phần thân văn bản
            return SemanticRole.BodyText;
        }

        /// <summary>
        /// Passes straight through to the active profile, so the returned style follows the latest
        /// profile switch and any personalization already applied to it.
        /// </summary>
        public ComponentStyle GetComponentStyle(SemanticRole role)
        {
            return _activeProfile.GetComponentStyle(role);
        }
    }
}
