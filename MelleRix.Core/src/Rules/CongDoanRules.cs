/*
 * Builds the trade-union formatting profile by taking the ND30 profile as a value source:
 * typography, page setup, page number and table settings are copied field by field, and every
 * component style is copied as a clone. It then adjusts the copy: the profile-wide first-line
 * indent becomes 12.7 mm, the LegalGround style loses both italic and bold, and body-type styles
 * indented 10 mm move to 12.7 mm, before layout defaults are applied. IsTradeUnionHeader is
 * separate: it scans header lines for a short all-uppercase line that names a trade-union body
 * once passed through a caller-supplied conversion.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;

namespace MelleRix.Core.Rules
{
    /// <summary>
    /// Luật định dạng văn bản của tổ chức Công đoàn Việt Nam
    /// Cơ sở pháp lý: Quyết định số 933/QĐ-TLĐ ngày 14/5/2024 của Tổng Liên đoàn Lao động Việt Nam
    /// (thay thế Quyết định 1045/QĐ-TLĐ; thay thế Nghị định 30/2020/NĐ-CP đối với văn bản hành chính
    ///  và Quy định số 221-QĐ/TW đối với văn bản Đảng của hệ thống Công đoàn)
    /// </summary>
    public static class CongDoanRules
    {
        public const string ProfileId = "PROFILE_CDVN";
        public const string Name = "Văn bản Công đoàn Việt Nam";
        public const string Source = "Quyết định số 933/QĐ-TLĐ ngày 14/5/2024 của Tổng Liên đoàn Lao động Việt Nam";
        public const string Description = "Thể thức văn bản của tổ chức Công đoàn: có Quốc hiệu, tên công đoàn cấp trên và công đoàn ban hành, căn cứ chữ đứng, ký TM. Ban Chấp hành";
        public const string ShortName = "Công đoàn (QĐ 933)";

        /// <summary>
        /// Case-sensitive and written in upper case without diacritics, so it only matches text
        /// after IsTradeUnionHeader has applied toUnsigned and ToUpperInvariant. The outer word
        /// boundaries stop "CDCSX" from matching CDCS. "CD CO SO" needs single spaces, which the
        /// whitespace collapse supplies.
        /// </summary>
        private static readonly Regex TradeUnionAgency = new Regex(
            @"\b(CONG DOAN|LIEN DOAN LAO DONG|TONG LIEN DOAN|LDLD|CDCS|CD CO SO)\b",
            RegexOptions.Compiled);

        public static ProfileModel CreateProfile()
        {
            // The ND30 profile is only read from. The new profile is built separately, so any
            // setting not copied below keeps whatever the ProfileModel constructor gives it.
            ProfileModel baseProfile = ND30Rules.CreateProfile();
            ProfileModel profile = new ProfileModel(ProfileId, RulePackType.CONGDOAN_QD933_TLD, Name, Source, Description);

            // Phong chu, co chu, gio trang (dung chung Nghị định 30/2020)
            profile.Typography.FontName = baseProfile.Typography.FontName;
            profile.Typography.BodySizePt = baseProfile.Typography.BodySizePt;
            profile.Typography.LineSpacingRule = baseProfile.Typography.LineSpacingRule;
            profile.Typography.LineSpacingValue = baseProfile.Typography.LineSpacingValue;
            profile.Typography.SpacingBeforePt = baseProfile.Typography.SpacingBeforePt;
            profile.Typography.SpacingAfterPt = baseProfile.Typography.SpacingAfterPt;
            // Replaces the base value instead of copying it. This sets only the profile-wide
            // typography; component styles get their own indent change in the loop further down.
            profile.Typography.FirstLineIndentMm = 12.7f;
            profile.Typography.Alignment = baseProfile.Typography.Alignment;

            profile.PageSetup.PaperSizeName = baseProfile.PageSetup.PaperSizeName;
            profile.PageSetup.Orientation = baseProfile.PageSetup.Orientation;
            profile.PageSetup.MarginTopMm = baseProfile.PageSetup.MarginTopMm;
            profile.PageSetup.MarginBottomMm = baseProfile.PageSetup.MarginBottomMm;
            profile.PageSetup.MarginLeftMm = baseProfile.PageSetup.MarginLeftMm;
            profile.PageSetup.MarginRightMm = baseProfile.PageSetup.MarginRightMm;
            profile.PageSetup.MirrorMargins = baseProfile.PageSetup.MirrorMargins;

            profile.PageNumber.SizePt = baseProfile.PageNumber.SizePt;
            profile.PageNumber.Position = baseProfile.PageNumber.Position;
            profile.PageNumber.DistanceFromTopMm = baseProfile.PageNumber.DistanceFromTopMm;
            profile.PageNumber.HideFirstPage = baseProfile.PageNumber.HideFirstPage;

            profile.TablePreset.HeaderFontSizePt = baseProfile.TablePreset.HeaderFontSizePt;
            profile.TablePreset.HeaderBold = baseProfile.TablePreset.HeaderBold;
            profile.TablePreset.BodyFontSizePt = baseProfile.TablePreset.BodyFontSizePt;
            profile.TablePreset.CellPaddingTopMm = baseProfile.TablePreset.CellPaddingTopMm;
            profile.TablePreset.CellPaddingBottomMm = baseProfile.TablePreset.CellPaddingBottomMm;
            profile.TablePreset.CellPaddingLeftMm = baseProfile.TablePreset.CellPaddingLeftMm;
            profile.TablePreset.CellPaddingRightMm = baseProfile.TablePreset.CellPaddingRightMm;

            // Sao chep kieu thanh phan tu Nghị định 30/2020/NĐ-CP
            foreach (KeyValuePair<SemanticRole, ComponentStyle> pair in baseProfile.ComponentStyles)
            {
                // Stores Clone() results under the same roles, so the later setters in this method
                // act on the copies and never on the instances held by baseProfile.
                profile.ComponentStyles[pair.Key] = pair.Value.Clone();
            }

            // Can cu chu dung (QĐ 933/QĐ-TLĐ Điều 8 - Mẫu 01/02)
            ComponentStyle legalStyle = profile.GetComponentStyle(SemanticRole.LegalGround);
            // When GetComponentStyle returns null, nothing is written for LegalGround here.
            if (legalStyle != null)
            {
                // The edit is made on a fresh copy and written back under the same key, replacing
                // the copied ND30 entry. The indent loop below then clones this edited entry
                // again.
                legalStyle = legalStyle.Clone();
                legalStyle.Italic = false;
                legalStyle.Bold = false;
                profile.ComponentStyles[SemanticRole.LegalGround] = legalStyle;
            }

            // Thut dau dong 10mm doi thanh 12,7mm cho cac doan noi dung
            SemanticRole[] bodyRoles = new SemanticRole[]
            {
                SemanticRole.BodyText,
                SemanticRole.LegalGround,
                SemanticRole.ClauseText,
                SemanticRole.PointText,
                SemanticRole.ArticleTitle
            };
            // LegalGround is in this list too, so it gets both the flag change above and the
            // indent change here. Every style that exists is re-cloned and re-stored, even when
            // its indent stays the same.
            for (int idx = 0; idx < bodyRoles.Length; idx++)
            {
                SemanticRole role = bodyRoles[idx];
                ComponentStyle style = profile.GetComponentStyle(role);
                if (style == null)
                {
                    continue;
                }
                style = style.Clone();
                // Only an indent within 0.01 mm of 10 is rewritten, which avoids exact float
                // equality. For example, 10.004 becomes 12.7, while 9.98 (difference 0.02) or a
                // null indent is left as it was.
                if (style.FirstLineIndentMm.HasValue && Math.Abs(style.FirstLineIndentMm.Value - 10f) < 0.01f)
                {
                    style.FirstLineIndentMm = 12.7f;
                }
                profile.ComponentStyles[role] = style;
            }

            // Runs only after every style edit is in place, so it sees the finished
            // ComponentStyles.
            ComponentLayoutDefaults.Apply(profile);
            return profile;
        }

        /// <summary>
        /// Returns true on the first qualifying line. It returns false for null headerLines, a null
        /// toUnsigned, an empty sequence, or no match.
        /// </summary>
        public static bool IsTradeUnionHeader(IEnumerable<string> headerLines, Func<string, string> toUnsigned)
        {
            if (headerLines == null || toUnsigned == null)
            {
                return false;
            }
            foreach (string line in headerLines)
            {
                // A null line counts as empty. Lines that are empty or longer than 90 characters
                // after trimming are skipped.
                string text = (line ?? "").Trim();
                if (text.Length == 0 || text.Length > 90)
                {
                    continue;
                }
                // A line qualifies only if char.IsLower finds no lowercase character. Digits,
                // spaces and punctuation do not count, so "CÔNG ĐOÀN 2024" is checked but "Công
                // đoàn" is skipped.
                bool hasLowercase = false;
                foreach (char ch in text)
                {
                    if (char.IsLower(ch))
                    {
                        hasLowercase = true;
                        break;
                    }
                }
                if (hasLowercase)
                {
                    continue;
                }
                // Example: if toUnsigned turns "CÔNG   ĐOÀN  CƠ SỞ" into "CONG   DOAN  CO SO", the
                // whitespace runs collapse to "CONG DOAN CO SO", which matches CONG DOAN.
                string normalized = Regex.Replace(toUnsigned(text).ToUpperInvariant(), @"\s+", " ");
                if (TradeUnionAgency.IsMatch(normalized))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
