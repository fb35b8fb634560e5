using System;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;

namespace MelleRix.Core.Rules
{
    /// <summary>
    /// Quy tắc thể thức văn bản Công an nhân dân (CAND) theo:
    /// - Thông tư số 26/2019/TT-BCA, sửa đổi bởi Thông tư số 35/2021/TT-BCA (VBHN số 08/VBHN-BCA)
    /// - Nghị định 30/2020/NĐ-CP (thể thức và kỹ thuật trình bày văn bản)
    /// 
    /// Thông số trình bày dùng chung Nghị định 30/2020; cấp bậc hàm của người ký ghi trước họ tên.
    /// </summary>
    public static class CANDRules
    {
        public const string ProfileId = "PROFILE_CAND";
        public const string Name = "Văn bản Công an nhân dân";
        public const string Source = "Thông tư số 26/2019/TT-BCA, sửa đổi bởi Thông tư số 35/2021/TT-BCA (VBHN số 08/VBHN-BCA)";
        public const string Description = "Thể thức văn bản hành chính trong Công an nhân dân: trình bày theo Điều 8, 9 Nghị định 30/2020/NĐ-CP, Quyết định theo Mẫu 01, 02 Phụ lục II, ghi cấp bậc hàm trước họ tên người ký";
        public const string ShortName = "Công an nhân dân (CAND)";

        /// <summary>
        /// Limit kept with the CAND rules. It is not used by CreateProfile.
        /// </summary>
        public const int MaxHonorificTitlesBeforeRank = 2;
        public const float MaxInitialSignatureScale = 1.5f;

        public static ProfileModel CreateProfile()
        {
            // Shared values are copied one field at a time from the Decree 30 profile. This
            // profile gets its own ID, rule pack and texts, and no object is shared with the base
            // profile.
            ProfileModel baseProfile = ND30Rules.CreateProfile();
            ProfileModel profile = new ProfileModel(ProfileId, RulePackType.CAND_TT26_BCA, Name, Source, Description);

            profile.Typography.FontName = baseProfile.Typography.FontName;
            profile.Typography.BodySizePt = baseProfile.Typography.BodySizePt;
            profile.Typography.LineSpacingRule = baseProfile.Typography.LineSpacingRule;
            profile.Typography.LineSpacingValue = baseProfile.Typography.LineSpacingValue;
            profile.Typography.SpacingBeforePt = baseProfile.Typography.SpacingBeforePt;
            profile.Typography.SpacingAfterPt = baseProfile.Typography.SpacingAfterPt;
            profile.Typography.FirstLineIndentMm = baseProfile.Typography.FirstLineIndentMm;
            profile.Typography.Alignment = baseProfile.Typography.Alignment;

            profile.PageSetup.PaperSizeName = baseProfile.PageSetup.PaperSizeName;
            profile.PageSetup.Orientation = baseProfile.PageSetup.Orientation;
            profile.PageSetup.MarginTopMm = baseProfile.PageSetup.MarginTopMm;
            profile.PageSetup.MarginBottomMm = baseProfile.PageSetup.MarginBottomMm;
            profile.PageSetup.MarginLeftMm = baseProfile.PageSetup.MarginLeftMm;
            profile.PageSetup.MarginRightMm = baseProfile.PageSetup.MarginRightMm;
            // The duplex margins are not copied, so they keep whatever default ProfileModel gives
            // them.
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

            // Each style is cloned, so changing this profile's styles does not change the base
            // profile's style objects.
            foreach (var pair in baseProfile.ComponentStyles)
            {
                profile.ComponentStyles[pair.Key] = pair.Value.Clone();
            }

            // Ghi cấp bậc hàm (rank) của người ký trước họ tên
            ComponentStyle signerStyle = profile.GetComponentStyle(SemanticRole.SignerName);
            // The rank line takes the same size as the signer's name, so the two lines look alike.
            // It is always bold and centred, whatever the signer style's other settings are.
            profile.ComponentStyles[SemanticRole.SignRankName] = new ComponentStyle(
                SemanticRole.SignRankName,
                signerStyle.SizePt,
                true,
                false,
                AlignmentType.Center,
                UnderlineRuleType.None);

            ComponentLayoutDefaults.Apply(profile);
            return profile;
        }

        /// <summary>
        /// Ranks are ordered from highest to lowest.
        /// </summary>
        public static readonly string[] PoliceRanks = new string[]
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
            "Thiếu úy",
            "Thượng sĩ",
            "Trung sĩ",
            "Hạ sĩ"
        };

        public static readonly string[] CopyTypes = new string[]
        {
            "SAO Y BẢN CHÍNH",
            "TRÍCH SAO",
            "SAO LỤC"
        };

        // Unsigned agency keywords. The document-number symbol, especially Mẫu 02's
        // short "/[2 digits]/[SO NOI DUNG]-NSVD", no longer distinguishes the
        // author unit reliably. Only the header's issuing agency may switch the
        // whole document to Public Security knowledge.
        public static readonly string[] AgencyKeywordsUnsigned = new string[]
        {
            "BO CONG AN",
            "CONG AN TINH",
            "CONG AN THANH PHO",
            "CONG AN XA",
            "CONG AN PHUONG",
            "CONG AN DAC KHU"
        };

        // Historical symbol markers retained as reference only; runtime header
        // detection no longer uses these tokens.
        public static readonly string[] NumberSymbolHints = new string[]
        {
            "-BCA",
            "-CAT",
            "/CAT",
            "-CAX",
            "/CAX",
            "-CAP",
            "/CAP"
        };

        /// <summary>
        /// Expects header text without diacritics and in upper case, because Contains is an
        /// ordinal, case-sensitive match. Null or empty text returns false.
        /// </summary>
        public static bool IsPoliceAgencyHeader(string headerUnsigned)
        {
            if (string.IsNullOrEmpty(headerUnsigned))
            {
                return false;
            }
            for (int idx = 0; idx < AgencyKeywordsUnsigned.Length; idx++)
            {
                // Substring match, so a longer name such as "CONG AN TINH ..." matches on its
                // prefix keyword. Returns on the first keyword found.
                if (headerUnsigned.Contains(AgencyKeywordsUnsigned[idx]))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
