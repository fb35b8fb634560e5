using MelleRix.Core.Enums;

namespace MelleRix.Core.Rules;

/// <summary>
/// One place for all metadata that differs per <see cref="RulePackType"/>: UI, docx/pdf, citations.
/// </summary>
public static class RulePackTraits
{
    /// <summary>
    /// Returned for any non-Youth pack, so callers should check UsesOrganizationHeader first;
    /// administrative packs would otherwise get the Party name.
    /// </summary>
    public const string PartyHeaderText = "ĐẢNG CỘNG SẢN VIỆT NAM";
    public const string YouthUnionHeaderText = "ĐOÀN TNCS HỒ CHÍ MINH";

    /// <summary>Fixed order in the rule-system combo — must match <see cref="FromStandardIndex"/> / <see cref="ToStandardIndex"/>.</summary>
    public const int StandardIndexAdmin = 0;

    /// <summary>
    /// These values are the combo positions themselves; reordering the combo items without changing
    /// these constants makes the selector and the stored pack disagree.
    /// </summary>
    public const int StandardIndexParty = 1;
    public const int StandardIndexMilitary = 2;
    public const int StandardIndexCustom = 3;
    public const int StandardIndexYouth = 4;

    /// <summary>
    /// True: two stacked lines at top (agency separate from the Committee/Party/Union name).
    /// False: single-line 4-box header (administrative).
    /// </summary>
    public static bool UsesOrganizationHeader(RulePackType rulePack) =>
        rulePack == RulePackType.HD05_VPTW || rulePack == RulePackType.HD29_TWDTN;

    /// <summary>True: the Party Committee header variant. See also <see cref="IsYouthUnion"/>.</summary>
    public static bool IsParty(RulePackType rulePack) =>
        rulePack == RulePackType.HD05_VPTW;

    /// <summary>True: the HCM Communist Youth Union header variant (HD 29). Co-exists with <see cref="IsParty"/> — both produce an organization header.</summary>
    public static bool IsYouthUnion(RulePackType rulePack) =>
        rulePack == RulePackType.HD29_TWDTN;

    /// <summary>True: military rule pack (TT 68/2023/TT-BQP) — rank above signer name in signature block.</summary>
    public static bool IsMilitary(RulePackType rulePack) =>
        rulePack == RulePackType.TT68_2023_BQP;

    /// <summary>True: Vietnam Public Security (CAND) rule pack (TT 26/2019 as amended by TT 35/2021/TT-BCA) — also rank above signer name.</summary>
    public static bool IsPublicSecurity(RulePackType rulePack) =>
        rulePack == RulePackType.CAND_TT26_BCA;

    /// <summary>True: Vietnam General Confederation of Labour rule pack (QĐ 933/QĐ-TLĐ).</summary>
    public static bool IsTradeUnion(RulePackType rulePack) =>
        rulePack == RulePackType.CONGDOAN_QD933_TLD;

    /// <summary>Military and public-security styles: rank line sits on its own line above the signer's name in the signature block.</summary>
    public static bool UsesRankBeforeSignerName(RulePackType rulePack) =>
        rulePack == RulePackType.TT68_2023_BQP || rulePack == RulePackType.CAND_TT26_BCA;

    /// <summary>
    /// Every pack other than the Party and Youth Union ones gets the national header, including
    /// military, CAND and trade union.
    /// </summary>
    public static bool UsesNationalHeader(RulePackType rulePack) => !UsesOrganizationHeader(rulePack);

    /// <summary>Agency name (Party, or Communist Youth Union for HD 29) — 2nd bold underlined line of <see cref="UsesOrganizationHeader"/> style.</summary>
    public static string GetOrganizationHeaderText(RulePackType rulePack) =>
        IsYouthUnion(rulePack) ? YouthUnionHeaderText : PartyHeaderText;

    /// <summary>Separator row below the agency name: <c>***</c> for the Youth Union, <c>*</c> for the Party, empty otherwise.</summary>
    public static string GetAgencySeparator(RulePackType rulePack) =>
        IsYouthUnion(rulePack) ? "***" : IsParty(rulePack) ? "*" : string.Empty;

    /// <summary>
    /// True if the whole block is just asterisks as commonly typed in Vietnamese sample docs — ASCII <c>*</c>, U+2217, U+204E, U+FF0A, length 1–5.
    /// Used by the PDF adapter to center the separator instead of treating it as left-side form filler.
    /// </summary>
    public static bool IsAsteriskSeparator(string? text)
    {
        // Null, empty or whitespace-only input is never a separator.
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Strips Word paragraph, cell-end (U+0007) and vertical-tab (U+000B) marks plus spaces and
        // tabs before counting, so "* * *" typed in a table cell becomes "***" and passes.
        var t = text.Replace("\r", "").Replace("\n", "").Replace("\u0007", "").Replace("\u000b", "").Replace(" ", "").Replace("\t", "")
            .Trim();
        // After stripping, a run of six or more asterisks is rejected, so longer rows stay
        // ordinary text rather than a centered separator.
        if (t.Length is < 1 or > 5)
            return false;
        foreach (var c in t)
        {
            switch (c)
            {
                case '*':
                case '∗':
                case '⁎':
                case '＊':
                    break;
                // Any other character, including a hyphen or digit mixed in, disqualifies the
                // whole block.
                default:
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only the Party pack drops the colon, giving "Số 12-..." where all others give "Số: 12/...".
    /// The Youth Union pack keeps the colon despite also using the organization header.
    /// </summary>
    public static string GetNumberPrefix(RulePackType rulePack) =>
        IsParty(rulePack) ? "Số " : "Số: ";

    /// <summary>In the PDF, the number replaces the normal hyphen with an en-dash (–) under the organization header.</summary>
    public static bool UsesDashNumberSymbol(RulePackType rulePack) => UsesOrganizationHeader(rulePack);

    /// <summary>True if a text separator line is placed below the excerpt (organization headers).</summary>
    public static bool UsesTextSeparatorBelowExcerpt(RulePackType rulePack) => UsesOrganizationHeader(rulePack);

    /// <summary>
    /// Content under the title of organization packs: <see cref="IsYouthUnion"/> uses 15 hyphens (---------------) per HD 29;
    /// all other packs use 5 short hyphens <c>-----</c>.
    /// </summary>
    public static string GetExcerptSeparatorText(RulePackType rulePack) =>
        IsYouthUnion(rulePack) ? "---------------" : "-----";

    /// <summary>HD 29 keeps the divider line light; all other packs draw it bold.</summary>
    public static bool ExcerptSeparatorBold(RulePackType rulePack) => !IsYouthUnion(rulePack);

    /// <summary>
    /// UI/hint: for Party-Committee profiles (e.g. /ĐU/TĐCS) the system tries to append the abbreviation automatically.
    /// </summary>
    public static bool UsesSlashAuthority(RulePackType rulePack) => IsParty(rulePack);

    /// <summary>
    /// Unlisted packs, including any added later, fall through to the administrative label.
    /// </summary>
    public static string GetShortName(RulePackType rulePack) => rulePack switch
    {
        RulePackType.HD05_VPTW => "Văn bản Đảng (HD 05)",
        RulePackType.TT68_2023_BQP => "Bộ Quốc phòng (TT 68)",
        RulePackType.HD29_TWDTN => "Văn bản Đoàn (HD 29)",
        RulePackType.CAND_TT26_BCA => "Công an nhân dân (CAND)",
        RulePackType.CONGDOAN_QD933_TLD => "Công đoàn (QĐ 933)",
        _ => "Hành chính Nhà nước (Nghị định 30)"
    };

    /// <summary>
    /// Like GetShortName, the default arm cites Decree 30, so a new pack needs its own arm here or
    /// it will quote the wrong regulation.
    /// </summary>
    public static string GetSourceTitle(RulePackType rulePack) => rulePack switch
    {
        RulePackType.HD05_VPTW => "Hướng dẫn 05-HD/VPTW (Văn bản Đảng)",
        RulePackType.TT68_2023_BQP => "Thông tư 68/2023/TT-BQP (Quân đội)",
        RulePackType.HD29_TWDTN => "Hướng dẫn 29-HD/TWĐTN-VP (Văn bản Đoàn TNCS Hồ Chí Minh)",
        RulePackType.CAND_TT26_BCA => "Thông tư 26/2019/TT-BCA, sửa đổi bởi Thông tư 35/2021/TT-BCA (Công an nhân dân)",
        RulePackType.CONGDOAN_QD933_TLD => "Quyết định 933/QĐ-TLĐ (Công đoàn Việt Nam)",
        _ => "Nghị định 30/2020/NĐ-CP (Hành chính Nhà nước)"
    };

    /// <summary>
    /// CAND and trade-union packs have no slot of their own and map to the admin index, so
    /// converting to an index and back returns ND30_2020 for them instead of the original pack.
    /// </summary>
    public static int ToStandardIndex(RulePackType rulePack) => rulePack switch
    {
        RulePackType.HD05_VPTW => StandardIndexParty,
        RulePackType.TT68_2023_BQP => StandardIndexMilitary,
        RulePackType.HD29_TWDTN => StandardIndexYouth,
        _ => StandardIndexAdmin
    };

    /// <summary>
    /// No index maps to the custom slot: index 3, negatives and anything out of range all yield
    /// ND30_2020, so an unknown selector position quietly falls back to the administrative pack.
    /// </summary>
    public static RulePackType FromStandardIndex(int standard) => standard switch
    {
        StandardIndexParty => RulePackType.HD05_VPTW,
        StandardIndexMilitary => RulePackType.TT68_2023_BQP,
        StandardIndexYouth => RulePackType.HD29_TWDTN,
        // All other indices map to the administrative pack.
        _ => RulePackType.ND30_2020
    };
}
