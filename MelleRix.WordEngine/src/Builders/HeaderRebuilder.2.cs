/*
 * Rebuilds the header block at the top of Vietnamese official Word documents into a two-column,
 * borderless table. The left column holds the agency lines, a separator and the document number;
 * the right column holds the national or organization title, the motto and the date. Text tests
 * for titles, number lines, separators, dates, mottos and body lines work on diacritic-free
 * uppercase text made by ConvertToUnsigned. ConvertRawHeaderToTable and RebuildHeaderCleanly turn
 * loose paragraphs or an old table into a new 2x2 table, and both finish in
 * FormatExistingHeaderTable, which cleans, restyles and sizes it and can itself hand off to
 * RebuildHeaderCleanly when NeedsRebuild rejects the layout. HasVisualContent keeps ranges with
 * pictures, shapes or symbol characters from being deleted, and many Word calls swallow COM errors
 * so that one failing property does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Rules;
using MelleRix.WordEngine.Formatters;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine.Builders
{
    /// <summary>
    /// Utility class to clean up and convert headers into a standard unified borderless authority table.
    /// </summary>
    public static partial class HeaderRebuilder
    {
        // Office shape type of a line (msoLine).
        internal const int MsoShapeTypeLine = 9;

        /// <summary>
        /// Removes Vietnamese diacritics so callers can match keywords on plain letters. FormD
        /// splits each accented letter into a base letter plus combining marks, the regex deletes
        /// marks in the Combining Diacritical Marks block, and case is kept. Example: "Quyết Định"
        /// becomes "Quyet Dinh", which callers then uppercase. Null or empty input gives an empty
        /// string, so callers can chain string methods on the result without a null check.
        /// </summary>
        private static string ConvertToUnsigned(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string pattern = @"\p{IsCombiningDiacriticalMarks}+";
            string formD = text.Normalize(NormalizationForm.FormD);
            // đ and Đ are letters with a stroke, not a base letter plus a combining mark, so FormD
            // leaves them intact and they need their own replacement; without it "ĐỊNH" would come
            // out as "ĐINH" and miss every "DINH" test.
            string noMarks = Regex.Replace(formD, pattern, string.Empty).Replace('đ', 'd').Replace('Đ', 'D');
            return noMarks;
        }


        /// <summary>
        /// Checks if a line is a standard official Vietnamese document title.
        /// </summary>
        public static bool IsDocumentTitle(string text)
        {
            // Compares the unsigned, trimmed, uppercase text with a list of title words, each
            // alone or followed by a space and, for many, by a colon. Example: "Quyết định số 5"
            // becomes "QUYET DINH SO 5" and matches; "QUYET DINHX" matches nothing because the
            // character after the keyword must be a space or colon. Null or empty returns false.
            if (string.IsNullOrEmpty(text)) return false;
            string u = ConvertToUnsigned(text).Trim().ToUpperInvariant();

            // The "DON" test needs an extra check because both "Đơn" and "Đồn" reduce to "DON":
            // the original text is composed, trimmed and lowercased, and a line starting with
            // "đồn" is rejected. Example: "Đơn xin nghỉ việc" is a title, "Đồn Công an" is not.
            // The last entry, "GIAY UY QUYEN", is matched as a bare prefix with no space required.
            return u == "QUYET DINH" || u.StartsWith("QUYET DINH ") || u.StartsWith("QUYET DINH:")
                || u == "NGHI QUYET" || u.StartsWith("NGHI QUYET ") || u.StartsWith("NGHI QUYET:")
                || u == "TO TRINH" || u.StartsWith("TO TRINH ") || u.StartsWith("TO TRINH:")
                || u == "KE HOACH" || u.StartsWith("KE HOACH ") || u.StartsWith("KE HOACH:")
                || u == "BAO CAO" || u.StartsWith("BAO CAO ") || u.StartsWith("BAO CAO:")
                || u == "THONG BAO" || u.StartsWith("THONG BAO ") || u.StartsWith("THONG BAO:")
                || u == "CHI THI" || u.StartsWith("CHI THI ") || u.StartsWith("CHI THI:")
                || u == "QUY DINH" || u.StartsWith("QUY DINH ") || u.StartsWith("QUY DINH:")
                || u == "HUONG DAN" || u.StartsWith("HUONG DAN ") || u.StartsWith("HUONG DAN:")
                || u == "CONG DIEN" || u.StartsWith("CONG DIEN ")
                || u == "GIAY MOI" || u.StartsWith("GIAY MOI ")
                || u == "BIEN BAN" || u.StartsWith("BIEN BAN ")
                || u == "GIAY GIOI THIEU" || u.StartsWith("GIAY GIOI THIEU ")
                || u == "GIAY DI DUONG" || u.StartsWith("GIAY DI DUONG ")
                || u == "GIAY XAC NHAN" || u.StartsWith("GIAY XAC NHAN ")
                || u == "GIAY NGHIEP PHAP" || u.StartsWith("GIAY NGHI PHEP")
                || ((u == "DON" || u.StartsWith("DON ") || u.StartsWith("DON:")) && !text.Normalize(NormalizationForm.FormC).Trim().ToLowerInvariant().StartsWith("đồn"))
                || u == "BAN DANG KY" || u.StartsWith("BAN DANG KY ") || u.StartsWith("BAN DANG KY:")
                || u == "BAN CAM KET" || u.StartsWith("BAN CAM KET ") || u.StartsWith("BAN CAM KET:")
                || u == "BAN KIEM DIEM" || u.StartsWith("BAN KIEM DIEM ") || u.StartsWith("BAN KIEM DIEM:")
                || u == "BAN TU KIEM DIEM" || u.StartsWith("BAN TU KIEM DIEM ") || u.StartsWith("BAN TU KIEM DIEM:")
                || u == "BAN TU NHAN XET" || u.StartsWith("BAN TU NHAN XET ")
                || u == "BAN TUONG TRINH" || u.StartsWith("BAN TUONG TRINH ")
                || u == "BAN GHI NHO" || u.StartsWith("BAN GHI NHO ")
                || u == "BAN THOA THUAN" || u.StartsWith("BAN THOA THUAN ")
                || u == "BAN KHAI" || u.StartsWith("BAN KHAI ")
                || u == "CHUONG TRINH" || u.StartsWith("CHUONG TRINH ") || u.StartsWith("CHUONG TRINH:")
                || u == "DE AN" || u.StartsWith("DE AN ") || u.StartsWith("DE AN:")
                || u == "DU AN" || u.StartsWith("DU AN ") || u.StartsWith("DU AN:")
                || u == "PHUONG AN" || u.StartsWith("PHUONG AN ") || u.StartsWith("PHUONG AN:")
                || u == "QUY CHE" || u.StartsWith("QUY CHE ") || u.StartsWith("QUY CHE:")
                || u == "THONG CAO" || u.StartsWith("THONG CAO ")
                || u == "PHIEU DANH GIA" || u.StartsWith("PHIEU DANH GIA ")
                || u == "PHIEU TRINH" || u.StartsWith("PHIEU TRINH ")
                || u == "PHIEU XIN Y KIEN" || u.StartsWith("PHIEU XIN Y KIEN ")
                || u.StartsWith("GIAY UY QUYEN");
        }

        /// <summary>
        /// Checks if the text begins with a valid document number indicator (e.g. 'số 123', 'lịch trình số')
        /// rather than an organizational prefix (e.g. 'sở nông nghiệp', 'sở y tế').
        /// </summary>
        public static bool IsDocNumberLine(string text)
        {
            // Order matters here: "Sở" and "Số" both reduce to "SO", so organization prefixes are
            // rejected on the accented lowercase text before any unsigned test runs. Example: "Sở
            // Y tế" returns false at the first check, while "Số: 12/BC" returns true at the
            // second. Null or empty returns false.
            if (string.IsNullOrEmpty(text)) return false;
            string clean = text.Trim();
            string lower = clean.ToLowerInvariant();

            // WHITE-LIST: Organizational names starting with 'sở' (Department)
            if (lower.StartsWith("sở ") || lower.StartsWith("sở:") || lower.StartsWith("sở-") || lower.StartsWith("sở -") ||
                lower.StartsWith("văn phòng") || lower.StartsWith("chi nhánh") || lower.StartsWith("ban ") || lower.StartsWith("ủy ban"))
            {
                return false;
            }

            // Accented and plain prefixes followed by a colon, a spaced colon or, for the accented
            // form, a period are accepted without looking at what follows, so a bare "Số:" also
            // counts; IsBareNumberPrefix is what tells that case apart.
            if (lower.StartsWith("số:") || lower.StartsWith("số :") || lower.StartsWith("số.") || 
                lower.StartsWith("so:") || lower.StartsWith("so :"))
            {
                return true;
            }

            // The unsigned uppercase copy accepts any spelling whose letters reduce to "SO" before
            // a colon, a spaced colon or a period and space, covering accented forms the lowercase
            // literals above do not list.
            string u = ConvertToUnsigned(clean).ToUpperInvariant();

            if (u.StartsWith("SO:") || u.StartsWith("SO: ") || u.StartsWith("SO. ") || u.StartsWith("SO :"))
                return true;

            // Clean number ("so 123")
            if (u.StartsWith("SO ") && (u.StartsWith("SO /") || u.StartsWith("SO -") || Regex.IsMatch(u, @"^SO\s+(\d+|[A-Z]+)?[\/\-]")))
                return true;

            return false;
        }

        /// <summary>
        /// Checks if a paragraph contains a standard horizontal separator line (e.g. '------', '______', '***').
        /// </summary>
        public static bool IsSeparatorLine(string text)
        {
            // Line ending, newline and Word's cell-end mark are removed, then every dash,
            // underscore, equals sign, asterisk, tilde, space and the listed long-dash and
            // box-drawing characters. The line is a separator when nothing is left and at least
            // two characters stood before stripping. Example: "- - -" strips to empty and passes,
            // a single "-" fails the length test, and "--a" keeps "a".
            if (string.IsNullOrWhiteSpace(text)) return false;
            string clean = text.Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
            if (clean.Length < 2) return false;

            // Strip typical separator characters
            string strip = clean.Replace("-", "").Replace("_", "").Replace("=", "").Replace("*", "")
                                .Replace("–", "").Replace("–", "").Replace("—", "").Replace("—", "")
                                .Replace("―", "").Replace("─", "").Replace("―", "").Replace("─", "")
                                .Replace("~", "").Replace(" ", "");
            // Asterisk-only lines also pass here, so callers that must tell them from dash
            // separators test IsAsteriskLine first.
            return strip.Length == 0;
        }

        /// <summary>
        /// Checks if a paragraph is an asterisk separator line.
        /// </summary>
        public static bool IsAsteriskLine(string text)
        {
            // Delegates to the rule pack traits, so header code and rule packs share one
            // asterisk-separator test.
            return RulePackTraits.IsAsteriskSeparator(text);
        }


        /// <summary>
        /// Checks if a unsigned uppercase text contains any political dispatch titles.
        /// </summary>
        public static bool ContainsOrganizationTitle(string unsignedUpper)
        {
            // Expects text already passed through ConvertToUnsigned and uppercased; accented input
            // never matches. The party name and the long and short youth union names are searched
            // anywhere in the text, not only at its start.
            if (string.IsNullOrEmpty(unsignedUpper)) return false;
            return unsignedUpper.Contains("DANG CONG SAN") || unsignedUpper.Contains("DOAN TNCS HO CHI MINH") || unsignedUpper.Contains("DOAN THANH NIEN CONG SAN HO CHI MINH");
        }

        /// <summary>
        /// Gives the blank number line used when no number was found. Youth union packs are tested
        /// first and get a colon and a dash, party packs get no colon and a dash, and every other
        /// pack gets a colon and a slash with room for the number.
        /// </summary>
        public static string EmptyNumberPlaceholder(RulePackType rulePack)
        {
            if (RulePackTraits.IsYouthUnion(rulePack))
                return "Số:     -...";
            if (RulePackTraits.IsParty(rulePack))
                return "Số     -...";
            return "Số:      /...";
        }


        /// <summary>
        /// Checks if two consecutive lines represent a single authority split into two lines.
        /// E.g. line 1: "UBND TINH ...", line 2: "HUYEN ...".
        /// </summary>
        public static bool IsSingleAgencySplitInTwo(string lineA, string lineB)
        {
            // The tests below run in a fixed order and the first match decides, so a later rule
            // cannot undo an earlier true. Both lines are compared unsigned, trimmed and
            // uppercase; a null or blank line on either side returns false.
            if (string.IsNullOrWhiteSpace(lineA) || string.IsNullOrWhiteSpace(lineB)) return false;
            string u1 = ConvertToUnsigned(lineA).Trim().ToUpperInvariant();
            string u2 = ConvertToUnsigned(lineB).Trim().ToUpperInvariant();

            // Line B opening with "và", "&" or a dash continues line A, as in "SỞ TÀI CHÍNH"
            // followed by "VÀ KẾ HOẠCH".
            if (u2.StartsWith("VA ") || u2.StartsWith("& ") || u2.StartsWith("- ") || u2.StartsWith("— "))
                return true;

            // Line A ends with a bare locality level (tỉnh, thành phố, huyện, quận, xã, phường...) or a conjunction
            if (u1.EndsWith(" TINH") || u1.EndsWith(" THANH PHO") || u1.EndsWith(" TP") || u1.EndsWith(" TP.") ||
                u1.EndsWith(" HUYEN") || (u1.EndsWith(" QUAN") && !u1.EndsWith(" CHU QUAN")) || u1.EndsWith(" THI XA") ||
                u1.EndsWith(" TX") || u1.EndsWith(" TX.") || u1.EndsWith(" XA") || u1.EndsWith(" PHUONG") ||
                u1.EndsWith(" THI TRAN") || u1.EndsWith(" TT") || u1.EndsWith(" TT.") ||
                u1.EndsWith(" VA") || u1.EndsWith(" &") || u1.EndsWith(" -"))
            {
                // A line A ending in a bare level word, such as "UBND TỈNH", waits for its place
                // name on line B, and one ending in a conjunction or dash waits for the rest of
                // the phrase. " CHU QUAN" is excluded so that a line ending in that phrase is not
                // read as ending in the district word " QUAN".
                return true;
            }
            // Punctuation is checked on the original trimmed text: a trailing comma, semicolon or
            // dash means line A carries on in line B.
            if (lineA.Trim().EndsWith(",") || lineA.Trim().EndsWith(";") || lineA.Trim().EndsWith(" -") || lineA.Trim().EndsWith("-"))
                return true;

            // Media status blocks
            if (u2.StartsWith("TRUYEN HINH") || u2.StartsWith("PHAT THANH") || u2.StartsWith("THONG TAN") || u2.StartsWith("BAO CHI"))
                return true;

            // Line B is a standalone geographic or organizational subdivision or placeholder
            bool metadataStartsWithB = u2.StartsWith("XA ") || u2.StartsWith("XA.") || u2.StartsWith("XA:") ||
                                  u2.StartsWith("PHUONG ") || u2.StartsWith("PHUONG.") ||
                                  u2.StartsWith("THI TRAN ") || u2.StartsWith("TT ") || u2.StartsWith("TT.") ||
                                  u2.StartsWith("HUYEN ") || u2.StartsWith("QUAN ") || u2.StartsWith("THI XA ") || u2.StartsWith("TX ") || u2.StartsWith("TX.") ||
                                  u2.StartsWith("TINH ") || u2.StartsWith("THANH PHO ") || u2.StartsWith("TP ") || u2.StartsWith("TP.") ||
                                  u2.StartsWith("KHU VUC ") || u2.StartsWith("CO SO ") || u2.StartsWith("DOANH NGHIEP ") ||
                                  u2.StartsWith("CONG TY ") || u2.StartsWith("CHI NHANH ") || u2.StartsWith("...") || u2.StartsWith("......") || u2.Contains(".....");

            // A line A that is exactly a bare agency type, or starts with "BAN CHI HUY", "UY BAN"
            // or "HOI DONG", names no unit yet, so line B is taken as its continuation, but only
            // when line A holds no locality word. Example: "UBND" followed by any line is a split;
            // "UY BAN NHAN DAN TINH ..." contains "TINH " and does not qualify under this rule.
            bool isSplitKeyword = u1 == "BAN CHI HUY QUAN SU" || u1 == "BAN CHQS" || u1 == "BCH QUAN SU" || u1 == "BCHQS" || u1 == "BO CHI HUY QUAN SU" || u1 == "BO CHQS" ||
                                 u1 == "UY BAN NHAN DAN" || u1 == "UBND" || u1 == "HOI DONG NHAN DAN" || u1 == "HDND" || u1 == "BO CHI HUY BIEN PHONG" || u1 == "BCH BDBP" || u1 == "BDBP" || u1 == "CONG AN" ||
                                 u1 == "DANG UY" || u1 == "CHI BO" || u1 == "CHI UY" || u1 == "TRUONG" || u1 == "TRUONG TIEU HOC" || u1 == "TRUONG THCS" || u1 == "TRUONG THPT" || u1 == "TRUONG MAM NON" || u1 == "TRUONG DAI HOC" || u1 == "TRUONG CAO DANG" ||
                                 u1 == "LIEN DOI TRUONG" || u1 == "LIEN DOI TRUONG TIEU HOC" || u1 == "LIEN DOI TRUONG THCS" || u1 == "LIEN DOI TRUONG THPT" || u1 == "TRUONG TRUNG CAP" || u1 == "HOC VIEN" || u1 == "TRAM Y TE" || u1 == "TRUNG TAM Y TE" || u1 == "BENH VIEN" ||
                                 u1 == "PHONG GIAO DUC VA DAO TAO" || u1 == "PHONG GD&DT" || u1 == "PHONG TAI NGUYEN VA MOI TRUONG" || u1 == "PHONG TN&MT" || u1 == "PHONG TAI CHINH - KE HOACH" || u1 == "PHONG TC-KH" ||
                                 u1 == "PHONG NOI VU" || u1 == "PHONG LAO DONG - THUONG BINH VA XA HOI" || u1 == "PHONG Y TE" || u1 == "PHONG TU PHAP" || u1 == "PHONG KINH TE" || u1 == "PHONG VAN HOA VA THONG TIN" ||
                                 u1.StartsWith("BAN CHI HUY") || u1.StartsWith("UY BAN") || u1.StartsWith("HOI DONG");

            // A line B that starts with a youth union agency (match at index 0) is a separate
            // agency. This check runs after the conjunction, line-ending and media tests, so those
            // can still return true, but it overrides the line-B prefix and keyword tests below.
            var youthUnionMatchB = RegexPatterns.YouthUnionAgency.Match(lineB.Trim());
            if (youthUnionMatchB.Success && youthUnionMatchB.Index == 0)
                return false;

            // Line B starting with a locality level, an office or company word, or holding a
            // dotted placeholder is the lower half of the same agency, as in "UBND HUYỆN X"
            // followed by "XÃ Y".
            if (metadataStartsWithB)
                return true;

            if (isSplitKeyword && !ContainsLocality(u1))
                return true;

            return false;
        }

        /// <summary>
        /// Plain substring tests, not whole-word matches: "XA " also hits the word XA inside "CONG
        /// HOA XA HOI", and a "..." placeholder counts as a locality. Null or empty returns false.
        /// </summary>
        private static bool ContainsLocality(string uText)
        {
            if (string.IsNullOrEmpty(uText)) return false;
            return uText.Contains("TINH ") || uText.Contains("THANH PHO ") || uText.Contains("TP.") || uText.Contains("TP ") ||
                   uText.Contains("HUYEN ") || uText.Contains("QUAN ") || uText.Contains("THI XA ") || uText.Contains("TX ") ||
                   uText.Contains("XA ") || uText.Contains("PHUONG ") || uText.Contains("THI TRAN ") || uText.Contains("TT.") ||
                   uText.Contains("...");
        }

        /// <summary>
        /// Automatically identifies which paragraph indices in the agency cell belong to the issuing authority,
        /// accounting for split single agencies (e.g. 'UBND TINH ...' + 'HUYEN ...').
        /// </summary>
        public static HashSet<int> IdentifyIssuingAgencyParaIndices(Cell c1, List<int> agencyIndices)
        {
            // The indices are 1-based paragraph positions inside the cell, listed top to bottom,
            // and the returned set marks the lines the caller styles bold as the issuing agency;
            // the other agency lines are styled as the superior agency. Null or empty input gives
            // an empty set, and a single agency line is always the issuing one.
            HashSet<int> issuingIndices = new HashSet<int>();
            if (agencyIndices == null || agencyIndices.Count == 0)
                return issuingIndices;

            if (agencyIndices.Count == 1)
            {
                issuingIndices.Add(agencyIndices[0]);
                return issuingIndices;
            }

            // Read paragraph texts for consecutive matching
            List<string> texts = new List<string>();
            for (int k = 0; k < agencyIndices.Count; k++)
            {
                // Each index addresses the cell's own paragraph collection, so callers must pass
                // positions counted within this cell, not within the document.
                string raw = (c1.Range.Paragraphs[agencyIndices[k]].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                texts.Add(raw);
            }

            // Two lines: one agency split over both makes both bold; otherwise the first is the
            // superior agency and only the second issues.
            if (agencyIndices.Count == 2)
            {
                if (IsSingleAgencySplitInTwo(texts[0], texts[1]))
                {
                    issuingIndices.Add(agencyIndices[0]);
                    issuingIndices.Add(agencyIndices[1]);
                }
                else
                {
                    issuingIndices.Add(agencyIndices[1]);
                }
            }
            else if (agencyIndices.Count == 3)
            {
                if (IsSingleAgencySplitInTwo(texts[0], texts[1]))
                {
                    issuingIndices.Add(agencyIndices[2]);
                }
                else if (IsSingleAgencySplitInTwo(texts[1], texts[2]))
                {
                    issuingIndices.Add(agencyIndices[1]);
                    issuingIndices.Add(agencyIndices[2]);
                }
                else
                {
                    issuingIndices.Add(agencyIndices[2]);
                }
            }
            else
            {
                // Four or more lines: only the last pair is tested, so the issuing agency is the
                // last two lines when they form one split agency and the last line otherwise.
                if (IsSingleAgencySplitInTwo(texts[agencyIndices.Count - 2], texts[agencyIndices.Count - 1]))
                {
                    issuingIndices.Add(agencyIndices[agencyIndices.Count - 2]);
                    issuingIndices.Add(agencyIndices[agencyIndices.Count - 1]);
                }
                else
                {
                    issuingIndices.Add(agencyIndices[agencyIndices.Count - 1]);
                }
            }

            return issuingIndices;
        }

        /// <summary>
        /// Normalizes a document number string (e.g., extracts 'số: ... /...' lines and standardizes).
        /// </summary>
        public static string NormalizeDocNumber(string rawNum, RulePackType rulePack)
        {
            // Youth union packs try a short form first: an optional "Số" prefix, up to four
            // digits, a slash and one code of one to six letters, matched case-insensitively.
            // Example: "số 5 / btg" becomes "Số: 05/BTG" after padding the digit and uppercasing
            // the code; "/VP" has no digits and becomes "Số: " plus five spaces and "/VP".
            if (RulePackTraits.IsYouthUnion(rulePack))
            {
                string yu = (rawNum ?? "").Trim();
                // Only a number of up to four digits plus a single department code of one to six
                // letters is handled here. Anything richer falls through to the Party (HD05) rule
                // below.
                var yum = Regex.Match(yu, @"^(?:S[ốoÔôỐ]\s*[:.]?\s*)?(\d{0,4})\s*/\s*([A-ZĐ]{1,6})\s*$", RegexOptions.IgnoreCase);
                if (yum.Success)
                {
                    string yuNumPart = yum.Groups[1].Value;
                    string yuDeptPart = yum.Groups[2].Value.ToUpperInvariant();
                    // Only a one-digit number is padded; two to four digits stay as typed.
                    if (yuNumPart.Length == 1)
                        yuNumPart = "0" + yuNumPart;
                    string yuDisplayNum = yuNumPart.Length == 0 ? "     " : yuNumPart;
                    return "Số: " + yuDisplayNum + "/" + yuDeptPart;
                }
                // Falls back to the Party (HD05) formatting, then turns its "Số " into "Số: ".
                // Example: "Số 2-KH/TĐTN" becomes "Số 02-KH/TĐTN", and then "Số: 02-KH/TĐTN".
                string yf = NormalizeDocNumber(rawNum, RulePackType.HD05_VPTW);
                // An empty or null input already comes back empty from the general path and is
                // returned as is, without any prefix.
                if (string.IsNullOrEmpty(yf)) return yf;
                if (yf.StartsWith("Số "))
                    return "Số: " + yf.Substring(3);
                return yf;
            }

            // General path. A null or blank input returns an empty string. Only the HD05_VPTW pack
            // takes the dash rule and the prefix without a colon; every other pack that reaches
            // here uses "Số: ".
            string trimmed = (rawNum ?? "").Trim();
            bool isMil = rulePack == RulePackType.HD05_VPTW;
            if (string.IsNullOrEmpty(trimmed)) return "";
            
            string prefix = isMil ? "Số " : "Số: ";
            
            string t = trimmed;
            string u = ConvertToUnsigned(t).ToUpperInvariant();
            // Removes an existing number prefix so a new one can be written: four characters when
            // the prefix is followed by a separator and space or is a spaced colon, three
            // otherwise. Positions tested on the unsigned text are cut from the original text.
            // Example: "Số: 12/BC" gives "12/BC", and "Số : 12" drops "Số :" and trims to "12".
            if (u.StartsWith("SO: ") || u.StartsWith("SO. ") || u.StartsWith("SO : "))
                t = t.Substring(4).Trim();
            else if (u.StartsWith("SO:") || u.StartsWith("SO ") || u.StartsWith("SO."))
                t = t.Substring(3).Trim();

            // Runs of spaces shrink to one so the splits below see clean tokens.
            while (t.Contains("  "))
                t = t.Replace("  ", " ");
            
            // Spaces around a slash that follows a digit are removed: "12 / BC" becomes "12/BC".
            t = Regex.Replace(t, @"(\d)\s+/\s*", "$1/");
            
            if (isMil)
            {
                // Military / garrison rule: 'Số 02-QD/QUAN UY' (dash instead of colon)
                string t2 = t.TrimStart();
                // Number missing, code present: leading slashes, dashes and spaces are dropped and
                // the blank dash form is written. If the rest has a dash but no slash, its first
                // dash becomes a slash. Example: "/KH-TU" gives "Số     -KH/TU"; a lone "-" gives
                // "Số     -...".
                if (t2.StartsWith("/") || t2.StartsWith("-"))
                {
                    string rest = t2.TrimStart('/', '-', ' ').Trim();
                    if (rest.Contains("-") && !rest.Contains("/"))
                    {
                        int lastDash = rest.IndexOf('-');
                        rest = rest.Substring(0, lastDash) + "/" + rest.Substring(lastDash + 1);
                    }
                    if (string.IsNullOrEmpty(rest)) rest = "...";
                    return "Số     -" + rest;
                }
                
                // The number ends at the first dash or slash, whichever comes first. Example:
                // "2-KH/TĐTN" splits at the dash into "2" and "KH/TĐTN" and gives "Số 02-KH/TĐTN";
                // "15/KH-ĐU" splits at the slash, its suffix "KH-ĐU" has a dash but no slash and
                // becomes "KH/ĐU", giving "Số 15-KH/ĐU".
                int splitIndex = t.IndexOf('-');
                int slashIndex = t.IndexOf('/');
                
                int bestSplit = -1;
                if (splitIndex >= 0 && slashIndex >= 0)
                    bestSplit = Math.Min(splitIndex, slashIndex);
                else if (splitIndex >= 0)
                    bestSplit = splitIndex;
                else if (slashIndex >= 0)
                    bestSplit = slashIndex;
                
                // A split at position 0 cannot reach here, since text starting with a slash or
                // dash was handled above.
                if (bestSplit > 0)
                {
                    string num = t.Substring(0, bestSplit).Trim();
                    string suffix = t.Substring(bestSplit + 1).Trim();
                    if (suffix.Contains("-") && !suffix.Contains("/"))
                    {
                        int lastDash = suffix.IndexOf('-');
                        suffix = suffix.Substring(0, lastDash) + "/" + suffix.Substring(lastDash + 1);
                    }
                    if (string.IsNullOrEmpty(suffix)) suffix = "...";
                    
                    int parsedNum;
                    // Pads a one-digit number from 1 to 9; "0" and numbers of two or more digits
                    // are left alone.
                    if (int.TryParse(num, out parsedNum) && parsedNum >= 1 && parsedNum <= 9 && num.Length == 1)
                        num = "0" + parsedNum;
                    
                    // A number part with no digit, such as "...", gives way to the blank form:
                    // "...-KH/TU" gives "Số     -KH/TU".
                    if (string.IsNullOrEmpty(num) || num == "..." || !Regex.IsMatch(num, @"\d")) return "Số     -" + suffix;
                    return "Số " + num + "-" + suffix;
                }
                
                // No dash or slash at all: a single digit is padded and a pure number gets a dash
                // and a dotted code, so "7" gives "Số 07-..." and "123" gives "Số 123-..."; any
                // other text becomes the code after a blank number, so "KH" gives "Số     -KH".
                int pureNum;
                if (int.TryParse(t, out pureNum) && pureNum >= 1 && pureNum <= 9 && t.Length == 1)
                    t = "0" + pureNum;
                if (string.IsNullOrEmpty(t) || t == "...") return "Số     -...";
                if (Regex.IsMatch(t, @"^\d+$")) return "Số " + t + "-...";
                return "Số     -" + t.TrimStart('/', '-', ' ');
            }
            
            // Standard rule
            string t1 = t.TrimStart();
            // Standard rule: a code with no number gets the colon prefix, a run of spaces for the
            // number and a slash, so "/UBND" gives "Số:" followed by blanks and "/UBND".
            if (t1.StartsWith("/") || t1.StartsWith("-"))
            {
                string rest = t1.TrimStart('/', '-', ' ').Trim();
                return prefix + "      /" + rest;
            }
            
            // The number ends at the first slash and the rest is kept as the code, dashes
            // included, with no digit padding: "5/QĐ-UBND" gives "Số: 5/QĐ-UBND", and "12/" gives
            // "Số: 12/...".
            int slash = t.IndexOf('/');
            if (slash > 0)
            {
                string num = t.Substring(0, slash).Trim();
                string suffix = t.Substring(slash + 1).Trim();
                if (string.IsNullOrEmpty(num)) num = "      ";
                if (string.IsNullOrEmpty(suffix)) suffix = "...";
                return prefix + num + "/" + suffix;
            }
            
            // Text with no slash is written after the prefix unchanged, so "12" gives "Số: 12".
            return prefix + t;
        }

        /// <summary>
        /// Normalizes a document date string according to the formatting standard.
        /// </summary>
        public static string NormalizeDocDate(string rawDate)
        {
            // Rebuilds a date line as "<place>, ngày DD tháng M năm YYYY" after removing line
            // breaks, vertical tabs and cell marks. Empty input yields the blank date form, and
            // callers compare with NormalizeDocDate(null) to recognise "no date". Example: "Hà
            // Nội, ngày 5 tháng 3 năm 2024" gives "Hà Nội, ngày 05 tháng 3 năm 2024".
            string s = (rawDate ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Replace("\v", "").Trim();
            if (string.IsNullOrEmpty(s)) return "..., ngày     tháng     năm 20...";
            
            // Keywords are found on the unsigned uppercase copy and the same positions are used to
            // cut the original text.
            string us = ConvertToUnsigned(s).ToUpperInvariant();
            int ngayIdx = us.IndexOf("NGAY");
            // Without the word "ngày" the text is returned trimmed but otherwise unchanged.
            if (ngayIdx < 0) return s;
            
            // The place is everything before "ngày", without a trailing comma; a line that starts
            // with "ngày" gets "..." as its place.
            string loc = s.Substring(0, ngayIdx).Trim();
            if (loc.EndsWith(",")) loc = loc.Substring(0, loc.Length - 1).Trim();
            if (string.IsNullOrEmpty(loc)) loc = "...";
            
            // "tháng" is searched only after the four letters of "ngày". When it is missing, the
            // rest after "ngày" is kept as typed: "ngày 5" gives "..., ngày 5".
            int thangIdx = us.IndexOf("THANG", ngayIdx + 4);
            if (thangIdx < 0)
            {
                string ngay = s.Substring(ngayIdx + 4).Trim();
                return (loc + ", ngày " + ngay).Trim();
            }
            
            string dayPart = s.Substring(ngayIdx + 4, thangIdx - (ngayIdx + 4)).Trim();
            string normNgay;
            // Dotted placeholders, ASCII dots or the ellipsis character, are kept verbatim between
            // single spaces so a blank form survives normalization.
            if (dayPart.Contains(".") || dayPart.Contains("…"))
            {
                normNgay = " " + dayPart + " ";
            }
            else
            {
                var m = Regex.Match(dayPart, @"\d+");
                int dayVal;
                // The first run of digits is used: 1 to 31 is padded to two digits, anything else
                // or no digits leaves five spaces. Example: "5" gives " 05 ", "32" gives a blank
                // day.
                if (m.Success && int.TryParse(m.Value, out dayVal) && dayVal >= 1 && dayVal <= 31)
                {
                    normNgay = " " + dayVal.ToString("D2") + " ";
                }
                else
                {
                    normNgay = "     ";
                }
            }
            
            // "năm" is searched after the five letters of "tháng". When it is missing, the month
            // text is kept as typed after "tháng".
            int namIdx = us.IndexOf("NAM", thangIdx + 5);
            if (namIdx < 0)
            {
                string thangPart = s.Substring(thangIdx + 5).Trim();
                return (loc + ", ngày" + normNgay + "tháng " + thangPart).Trim();
            }
            
            string monthPart = s.Substring(thangIdx + 5, namIdx - (thangIdx + 5)).Trim();
            string normThang;
            if (monthPart.Contains(".") || monthPart.Contains("…"))
            {
                normThang = " " + monthPart + " ";
            }
            else
            {
                var m = Regex.Match(monthPart, @"\d+");
                int monthVal;
                if (m.Success && int.TryParse(m.Value, out monthVal) && monthVal >= 1 && monthVal <= 12)
                {
                    // Months 1 and 2 are padded to two digits, 3 to 12 are written without padding
                    // even if typed with a zero: "1" gives "01", "03" gives "3", "12" stays "12".
                    string monthStr = monthVal <= 2 ? monthVal.ToString("D2") : monthVal.ToString();
                    normThang = " " + monthStr + " ";
                }
                else
                {
                    normThang = "     ";
                }
            }
            
            // The year text is kept as typed; an empty year becomes "20...". Trace with blanks:
            // "..., ngày ... tháng ... năm 20..." keeps all three dotted parts and comes back
            // unchanged.
            string namPart = s.Substring(namIdx + 3).Trim();
            string normNam = string.IsNullOrEmpty(namPart) ? " 20..." : " " + namPart;
            
            return (loc + ", ngày" + normNgay + "tháng" + normThang + "năm" + normNam).Trim();
        }

        /// <summary>
        /// Finds the first existing two-column table in the header zone that looks like an official header.
        /// The header zone ends after the first 25 paragraphs outside tables.
        /// </summary>
        public static Table FindExistingHeaderTable(Document doc)
        {
            // A null document or one with no tables gives null. The header zone ends at the start
            // of the 26th paragraph outside any table; in a shorter document it covers the whole
            // content.
            if (doc == null || doc.Tables.Count == 0) return null;

            int headerZoneEnd = doc.Content.End;
            int probeCount = 0;
            foreach (Paragraph probe in doc.Paragraphs)
            {
                if (probe.Range.Tables.Count > 0) continue;
                if (++probeCount > 25)
                {
                    headerZoneEnd = probe.Range.Start;
                    break;
                }
            }

            // Tables are visited in document order and the scan stops at the first one starting
            // past the zone. A table needs at least two columns and some header sign in its text;
            // the first one that qualifies is returned.
            for (int ti = 1; ti <= doc.Tables.Count; ti++)
            {
                Table t = doc.Tables[ti];
                if (t.Range.Start >= headerZoneEnd) break; // beyond header zone

                if (!SignatureRebuilder.HasAtLeastTwoColumns(t)) continue;

                string tText = t.Range.Text;
                string u = ConvertToUnsigned(tText).ToUpperInvariant();

                // Header signs on the unsigned uppercase table text: the national title, a party
                // or youth union name, the motto, a number word together with a date word, or
                // "UBND" with a number prefix.
                bool looksLikeHeader = u.Contains("CONG HOA XA HOI") || ContainsOrganizationTitle(u) || u.Contains("DOC LAP - TU DO") ||
                                       ((u.Contains("SO ") && u.Contains("NGAY ")) || (u.Contains("UBND") && (u.Contains("SO:") || u.Contains("SO "))));

                if (looksLikeHeader)
                    return t;
            }

            return null;
        }

        /// <summary>
        /// Determines whether a 2-column header table requires a clean rebuild due to missing data, 
        /// merged cells, or legacy layouts.
        /// </summary>
        public static bool NeedsRebuild(Table tbl, RulePackType rulePack)
        {
            // Returns true when the table does not match a 2x2 header with agency and number on
            // the left and title and date on the right. A null table returns false. Any COM error
            // while reading cells, such as asking for a cell that a merge removed, counts as
            // needing a rebuild.
            if (tbl == null) return false;
            try
            {
                if (tbl.Rows.Count != 2) return true;
                if (tbl.Columns.Count < 2) return true;
                
                // Row 2, column 1 should hold the number line; an agency name there means the rows
                // are out of order.
                var c2r2 = tbl.Cell(2, 1);
                string r2c1Raw = (c2r2.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                string uR2c1Raw = ConvertToUnsigned(r2c1Raw).ToUpperInvariant();
                
                bool isR2c1Num = IsDocNumberLine(r2c1Raw);
                bool isR2c1Agency = RegexPatterns.PartyAgency.IsMatch(r2c1Raw) || 
                                    RegexPatterns.AdminAgency.IsMatch(r2c1Raw) ||
                                    RegexPatterns.MilitaryAgency.IsMatch(r2c1Raw) || 
                                    uR2c1Raw.StartsWith("CHI BO") ||
                                    uR2c1Raw.StartsWith("DANG BO") || 
                                    uR2c1Raw.StartsWith("DANG UY") || 
                                    uR2c1Raw.StartsWith("CHI UY") || 
                                    uR2c1Raw.StartsWith("BAN ") ||
                                    uR2c1Raw.StartsWith("SO ") || 
                                    uR2c1Raw.StartsWith("PHONG ") || 
                                    uR2c1Raw.StartsWith("UY BAN") || 
                                    uR2c1Raw.StartsWith("HOI DONG");
                
                // An agency-looking line that is also a number line is allowed. Example: "Sở Nội
                // vụ" is no number line, because of the "sở" exclusion, and starts with "SO ", so
                // it triggers a rebuild; "Số: 12/SNV" does not.
                if (isR2c1Agency && !isR2c1Num) return true;
                
                var c1r1 = tbl.Cell(1, 1);
                string r1c1Raw = (c1r1.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                // A number line in the top-left cell means the number was never moved into its own
                // row.
                if (IsDocNumberLine(r1c1Raw)) return true;
                
                // Date text in the first row means the rows are swapped
                var c1r2 = tbl.Cell(1, 2);
                string r1c2Raw = (c1r2.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                string uR1c2Raw = ConvertToUnsigned(r1c2Raw).ToUpperInvariant();
                
                if (IsHeaderDateText(uR1c2Raw)) return true;
                
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Determines whether the document is a personal affidavit/petition or administrative/statistical form (Mẫu số 01, Mẫu số 02, Biểu mẫu thống kê, etc.).
        /// Such headers read header 1 (right part):
        /// "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM"
        /// "Độc lập - Tự do - Hạnh phúc"
        /// Returns false for documents with formal organizational authorities (Department, Board, Ministry, Branch).
        /// </summary>
        public static bool IsPersonalDocument(Document doc)
        {
            // A null or empty document returns false. An existing header table that mentions an
            // agency-like word ends the test with false before any paragraph is read.
            if (doc == null || doc.Paragraphs.Count == 0) return false;

            Table headerTable = FindExistingHeaderTable(doc);
            if (headerTable != null)
            {
                string tu = ConvertToUnsigned(headerTable.Range.Text ?? "").ToUpperInvariant();
                if (tu.Contains("UBND") || tu.Contains("BO ") || tu.Contains("SO ") || ContainsOrganizationTitle(tu) ||
                    tu.Contains("BAN ") || tu.Contains("DOAN ") || tu.Contains("CUC "))
                    return false;
            }

            // Looks at the first ten paragraphs by document position; table paragraphs are skipped
            // but still count toward the ten.
            int count = Math.Min(doc.Paragraphs.Count, 10);
            bool hasRepublic = false;
            bool hasPersonalTitle = false;
            bool isAdminOrg = false;

            for (int i = 1; i <= count; i++)
            {
                Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) continue;

                string text = (p.Range.Text ?? "").Trim();
                if (string.IsNullOrEmpty(text)) continue;
                string u = ConvertToUnsigned(text).ToUpperInvariant();

                // 1. Quốc hiệu
                if (u.Contains("CONG HOA XA HOI") || u.Contains("DOC LAP - TU DO")) hasRepublic = true;

                // 2. Đơn / Tờ khai cá nhân
                if (u.StartsWith("DON ") || u == "DON" || u.StartsWith("BAN TUONG TRINH") || u.StartsWith("BAN CAM KET") || u.StartsWith("GIAY UY QUYEN") ||
                    u.StartsWith("GIAY XIN ") || u.Contains("DON XIN ") || u.Contains("DON DE NGHI") || u.Contains("DON KHIEU NAI") || u.Contains("DON TO CAO"))
                {
                    // Personal titles are matched at the start of the paragraph, and some petition
                    // phrases such as "ĐƠN XIN " anywhere in it.
                    hasPersonalTitle = true;
                }

                // 3. Cấp có thẩm quyền (Cơ quan hành chính, Đảng...)
                if (RegexPatterns.AdminAgency.IsMatch(text) || RegexPatterns.PartyAgency.IsMatch(text) ||
                    u.StartsWith("SO:") || u.StartsWith("SO :") || u.Contains("UBND ") || u.Contains("TINH UY"))
                {
                    // A paragraph matching an administrative or party agency pattern, a number
                    // prefix, "UBND " or "TINH UY" marks the document as organizational, which
                    // makes the result false.
                    isAdminOrg = true;
                }
            }

            // Là cá nhân nếu có tiêu đề đơn/bản khai và KHÔNG có cơ quan có thẩm quyền
            if (hasPersonalTitle && !isAdminOrg) return true;
            // A personal title with no agency sign decides the result; the national title flag
            // alone does not change the outcome.
            if (hasRepublic && !isAdminOrg && hasPersonalTitle) return true;

            return false;
        }

        /// <summary>
        /// Formats the header of a personal affidavit/petition document cleanly (preserves right national/motto header block).
        /// </summary>
        public static void FormatPersonalDocumentHeader(Document doc)
        {
            // Only the first six paragraphs are examined, and only the first national-title and
            // first motto paragraphs outside tables are used. A null or empty document is left
            // untouched.
            if (doc == null || doc.Paragraphs.Count == 0) return;

            int count = Math.Min(doc.Paragraphs.Count, 6);
            Paragraph repubParaRaw = null;
            Paragraph mottoParaRaw = null;

            // The count is taken before the loop, so paragraphs created by splitting line breaks
            // push later lines down and the scan still ends at index six.
            for (int i = 1; i <= count; i++)
            {
                Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) continue;

                string raw = (p.Range.Text ?? "").Trim();
                string u = ConvertToUnsigned(raw).ToUpperInvariant();

                if (u.Contains("CONG HOA XA HOI") && repubParaRaw == null)
                {
                    // Line breaks become paragraph marks first, as in FormatExistingHeaderTable,
                    // so a motto typed after Shift+Enter is its own paragraph and is kept.
                    string withBreaks = p.Range.Text ?? "";
                    // Vertical tabs (character 11, Word's manual line break) are replaced from the
                    // end backwards so the offsets of characters not yet visited do not move.
                    for (int k = withBreaks.Length - 1; k >= 0; k--)
                        if (withBreaks[k] == 11) doc.Range(p.Range.Start + k, p.Range.Start + k + 1).Text = "\r";
                    // The paragraph at index i is fetched again after the split so the reference
                    // points at the title line on its own.
                    repubParaRaw = doc.Paragraphs[i];
                }
                else if (u.Contains("DOC LAP - TU DO") && mottoParaRaw == null) mottoParaRaw = p;
            }

            if (repubParaRaw != null)
            {
                // The new text ends with a paragraph mark that takes the place of the one inside
                // the old range, so the replacement stays one paragraph.
                repubParaRaw.Range.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r";
                repubParaRaw.Range.Font.Name = "Times New Roman";
                repubParaRaw.Range.Font.Size = 12f;
                repubParaRaw.Range.Font.Bold = 1;
                repubParaRaw.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                repubParaRaw.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                repubParaRaw.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                repubParaRaw.Range.ParagraphFormat.SpaceBefore = 0f;
                repubParaRaw.Range.ParagraphFormat.SpaceAfter = 0f;
            }
            // The motto gets 6 pt after it and a drawn line below, added by UnderlineFormatter
            // once its text and font are set.
            if (mottoParaRaw != null)
            {
                mottoParaRaw.Range.Text = "Độc lập - Tự do - Hạnh phúc\r";
                mottoParaRaw.Range.Font.Name = "Times New Roman";
                mottoParaRaw.Range.Font.Size = 13f;
                mottoParaRaw.Range.Font.Bold = 1;
                mottoParaRaw.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                mottoParaRaw.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                mottoParaRaw.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                mottoParaRaw.Range.ParagraphFormat.SpaceBefore = 0f;
                mottoParaRaw.Range.ParagraphFormat.SpaceAfter = 6f;
                UnderlineFormatter.EnsurePersonalMottoShapeLine(doc, mottoParaRaw);
            }
        }

        /// <summary>
        /// Answers whether a range holds anything besides plain text that deleting or rewriting it
        /// would lose: inline pictures, floating shapes anchored in the range, or characters in one
        /// of the symbol fonts. Any COM error returns true, so callers leave the range alone when
        /// the answer is unknown.
        /// </summary>
        internal static bool HasVisualContent(Document doc, Range range)
        {
            try
            {
                if (range.InlineShapes.Count > 0) return true;
                foreach (Shape sh in doc.Shapes)
                {
                    // The shape is read through dynamic to get its Type as an integer for
                    // comparison with the line constant.
                    object shape = sh;
                    // Separator lines drawn by this engine are not content.
                    if ((int)((dynamic)shape).Type == MsoShapeTypeLine)
                    {
                        // Only line shapes whose name starts with "MelleRix_" are skipped. Every
                        // other shape anchored inside the range counts, wherever it is drawn.
                        if ((sh.Name ?? "").StartsWith("MelleRix_", StringComparison.Ordinal)) continue;
                    }
                    // A shape counts when its anchor starts inside the range, end excluded; shapes
                    // anchored elsewhere are ignored even if they are drawn over it.
                    if (sh.Anchor.Start >= range.Start && sh.Anchor.Start < range.End) return true;
                }
                // For each symbol font, an empty search text with Format on and the font name set
                // finds any run in that font; wdFindStop keeps the search inside the duplicated
                // range.
                foreach (string symbolFont in WordFormatEngine.SymbolFontNames)
                {
                    Range probe = range.Duplicate;
                    Find f = probe.Find;
                    try
                    {
                        f.ClearFormatting();
                        f.Text = "";
                        f.Format = true;
                        f.MatchWildcards = false;
                        f.Forward = true;
                        f.Wrap = WdFindWrap.wdFindStop;
                        f.Font.Name = symbolFont;
                        object missing = System.Reflection.Missing.Value;
                        if (f.Execute(ref missing, ref missing, ref missing, ref missing, ref missing,
                            ref missing, ref missing, ref missing, ref missing, ref missing,
                            ref missing, ref missing, ref missing, ref missing, ref missing))
                            return true;
                    }
                    finally
                    {
                        // The Find and the duplicated Range are released after each font, whether
                        // the search matched or not.
                        ComReleaser.Release(ref f);
                        ComReleaser.Release(ref probe);
                    }
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Deletes the raw header paragraphs that a conversion consumed, last to first, skipping table
        /// paragraphs, and returns the start position of the first consumed paragraph.
        /// </summary>
        private static int DeleteConsumedHeaderParagraphs(Document doc, List<int> consumed)
        {
            // Returns 0 for a null or empty list, and also when the first paragraph's start cannot
            // be read. The list is sorted in place, so the caller's list is reordered.
            if (consumed == null || consumed.Count == 0) return 0;
            consumed.Sort();
            int startOffset = 0;
            try
            {
                startOffset = doc.Paragraphs[consumed[0]].Range.Start;
            }
            catch { }

            // Paragraphs are deleted from the highest index down so each deletion leaves the lower
            // indices valid. Indices past the current paragraph count and paragraphs inside tables
            // are skipped, and each failure is ignored.
            for (int i = consumed.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (consumed[i] > doc.Paragraphs.Count) continue;
                    Range paraRange = doc.Paragraphs[consumed[i]].Range;
                    if (paraRange.Tables.Count > 0) continue;
                    paraRange.Delete();
                }
                catch { }
            }
            return startOffset;
        }

        internal static int EnsureNotAdjacentToTable(Document doc, int pos)
        {
            try
            {
                // Moves an insertion point so a new table placed there will not touch another
                // table. The point is first limited to before the document's final paragraph mark.
                pos = Math.Min(pos, Math.Max(0, doc.Content.End - 1));
                // If the character before the point is in a table, a new paragraph is inserted at
                // the point and the point moves one character forward, past the new paragraph
                // mark, so a text line separates the old table from the new one.
                if (pos > 0 && doc.Range(pos - 1, pos).Tables.Count > 0)
                {
                    doc.Range(pos, pos).InsertParagraphBefore();
                    pos++;
                }
                // If the point itself is at a table, the selection moves to that table's start and
                // SplitTable is called, which in Word places an empty paragraph above the table;
                // the previous selection is restored afterwards. On any error the point is
                // returned as computed so far.
                if (doc.Range(pos, Math.Min(pos + 1, doc.Content.End)).Tables.Count > 0)
                {
                    Table adjacent = doc.Range(pos, Math.Min(pos + 1, doc.Content.End)).Tables[1];
                    Range previousSelection = doc.Application.Selection.Range.Duplicate;
                    try
                    {
                        int start = adjacent.Range.Start;
                        doc.Range(start, start).Select();
                        doc.Application.Selection.SplitTable();
                    }
                    finally { previousSelection.Select(); }
                }
            }
            catch { }
            return pos;
        }

        /// <summary>
        /// All three motto words must appear, in any order and anywhere in the text; input must
        /// already be unsigned and uppercase.
        /// </summary>
        internal static bool IsMottoText(string unsignedUpper)
        {
            if (string.IsNullOrEmpty(unsignedUpper)) return false;
            return unsignedUpper.Contains("DOC LAP") && unsignedUpper.Contains("TU DO") &&
                   unsignedUpper.Contains("HANH PHUC");
        }

        internal static bool IsNationalOrMottoText(string unsignedUpper)
        {
            if (string.IsNullOrEmpty(unsignedUpper)) return false;
            // Whitespace runs are collapsed first so a motto typed with extra spaces still matches
            // "DOC LAP - TU DO".
            unsignedUpper = Regex.Replace(unsignedUpper, @"\s+", " ");
            return unsignedUpper.Contains("CONG HOA XA HOI")
                || ContainsOrganizationTitle(unsignedUpper)
                || unsignedUpper.Contains("DOC LAP - TU DO")
                || IsMottoText(unsignedUpper);
        }

        internal static bool IsBareNumberPrefix(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string u = ConvertToUnsigned(text.Trim()).ToUpperInvariant();
            // True only for the prefix alone, such as "Số:", "Số." or "Số", with nothing after it.
            return Regex.IsMatch(u, @"^SO\s*[:.]?$");
        }

        internal static bool IsHeaderPiece(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string u = ConvertToUnsigned(text).ToUpperInvariant();
            // A header piece is the national title, a party or youth union name, the motto, a
            // number line with content after the prefix, or a date line.
            if (IsNationalOrMottoText(u)) return true;
            if (IsDocNumberLine(text) && !IsBareNumberPrefix(text)) return true;
            return IsHeaderDateText(u);
        }

        internal static bool IsHeaderBodyBoundary(string text)
        {
            string u = Regex.Replace(ConvertToUnsigned(text ?? ""), @"\s+", " ").Trim().ToUpperInvariant();
            // Matches lines that open the body: "Kính gửi", "Kính trình", "Nơi nhận", "Căn cứ",
            // "Thực hiện", "Theo", or a Roman or Arabic numeral followed by a period or
            // parenthesis and whitespace. Example: "1. Mục tiêu" and "II) Nội dung" match; "Số 1.
            // " does not because the numeral must start the line.
            return Regex.IsMatch(u, @"^(?:KINH\s+(?:GUI|TRINH)\b|NOI NHAN\b|CAN CU\b|THUC HIEN\b|THEO\b|[IVXLCDM]+[.)]\s|\d+[.)]\s)");
        }

        private static bool HeaderContainsBodyContent(Table table)
        {
            // The table text is split on paragraph marks, line breaks and cell marks, so a body
            // line in any cell is found.
            foreach (string raw in (table.Range.Text ?? "").Split(new[] { '\r', '\n', '\v', '\a' }))
            {
                if (IsHeaderBodyBoundary(raw)) return true;
            }
            return false;
        }

        internal static bool IsHeaderDateText(string text)
        {
            string u = Regex.Replace(ConvertToUnsigned(text ?? ""), @"\s+", " ").Trim().ToUpperInvariant();
            // Subject lines ("V/V", "VỀ VIỆC") and body lines are never dates, even if they
            // mention a day.
            if (IsHeaderBodyBoundary(u) || Regex.IsMatch(u, @"^(?:V\s*/\s*V\b|VE\s+VIEC\b)")) return false;

            // An optional place of up to 100 characters without colon, semicolon or slash, then a
            // comma, must be followed by "NGÀY", "THÁNG" and "NĂM" as whole words in that order.
            // Example: "HÀ NỘI, NGÀY 5 THÁNG 3 NĂM 2024" matches; "Số 12/BC, ngày 5 tháng 3 năm
            // 2024" does not, because the slash cannot belong to the place and the line does not
            // start with "ngày".
            const string Location = @"[^:;/]{1,100}";
            return Regex.IsMatch(u, @"^(?:" + Location + @",\s*)?" +
                @"NGAY\b.*\bTHANG\b.*\bNAM\b");
        }

        internal static bool TrySplitRawHeaderLine(string text, out string left, out string right)
        {
            // Both outputs start empty and stay empty on failure. Blank lines, body lines and
            // subject lines are never split.
            left = right = "";
            if (string.IsNullOrWhiteSpace(text) || IsHeaderBodyBoundary(text) ||
                Regex.IsMatch(ConvertToUnsigned(text.Trim()), @"^(?:V\s*/\s*V\b|VE\s+VIEC\b)",
                    RegexOptions.IgnoreCase)) return false;
            // Columns are separated by tabs or by three or more space characters in a row.
            string[] tokens = Regex.Split(text.Trim(), @"\t+|\p{Zs}{3,}");
            // Tries right parts from the shortest suffix, the last token alone, outward; the first
            // suffix that begins with a national, party, youth union or motto word, or reads as a
            // date, becomes the right part and all earlier tokens the left part.
            for (int last = tokens.Length - 1; last >= 1; last--)
            {
                string r = Regex.Replace(string.Join(" ", tokens, last, tokens.Length - last), @"\s+", " ").Trim();
                string ru = ConvertToUnsigned(r).ToUpperInvariant();
                bool typedRight = Regex.IsMatch(ru, @"^(?:CONG HOA XA HOI\b|DANG CONG SAN\b|DOAN TNCS\b|DOAN THANH NIEN CONG SAN\b|DOC LAP\b)")
                    || IsHeaderDateText(r);
                if (typedRight)
                {
                    // A date starting with "ngày" pulls in the previous token when it ends with a
                    // comma, since that token holds the place; the last > 1 guard keeps at least
                    // one token on the left. Example: "Số: 12/UBND", "Hà Nội," and "ngày 5 tháng 3
                    // năm 2024" as tab-separated columns give left "Số: 12/UBND" and right "Hà
                    // Nội, ngày 5 tháng 3 năm 2024".
                    if (ru.StartsWith("NGAY ") && last > 1 && tokens[last - 1].TrimEnd().EndsWith(","))
                    {
                        last--;
                        r = Regex.Replace(tokens[last] + " " + r, @"\s+", " ").Trim();
                    }
                    left = Regex.Replace(string.Join(" ", tokens, 0, last), @"\s+", " ").Trim();
                    right = r;
                    // Succeeds only when both sides have text.
                    return left.Length > 0 && right.Length > 0;
                }
            }
            return false;
        }

        internal static void ApplyAgencyAllCaps(Table tbl)
        {
            try
            {
                // Sets all caps (-1 is true in Word) on each non-empty agency paragraph of the
                // top-left cell, skipping asterisk, separator, number and subject lines. The
                // stored text keeps its case; only the display changes. Errors are ignored.
                foreach (Paragraph p in tbl.Cell(1, 1).Range.Paragraphs)
                {
                    string t = (p.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    if (t.Length == 0 || IsAsteriskLine(t) || IsSeparatorLine(t) || IsDocNumberLine(t)
                        || RegexPatterns.DispatchSubject.IsMatch(t)) continue;
                    p.Range.Font.AllCaps = -1;
                }
            }
            catch { }
        }

        /// <summary>
        /// Resets the font, paragraph formatting and highlight the header table inherited from its surroundings.
        /// </summary>
        internal static void ResetInheritedFormatting(Table tbl)
        {
            // Font.Reset and ParagraphFormat.Reset drop direct formatting, so the table starts
            // from its style rather than from the paragraph it was inserted into; each step is
            // guarded on its own so one failure does not skip the others.
            if (tbl == null) return;
            try { tbl.Range.Font.Reset(); } catch { }
            try { tbl.Range.ParagraphFormat.Reset(); } catch { }
            try { tbl.Range.HighlightColorIndex = WdColorIndex.wdAuto; } catch { }
        }

        /// <summary>
        /// Scans the first paragraphs for a raw (tabbed or line-by-line) administration header and converts it
        /// into a formatted 2x2 header table. Returns false when no header was found or visual content is in the way.
        /// </summary>
        public static bool ConvertRawHeaderToTable(Document doc, RulePackType rulePack, ProfileModel profile = null)
        {
            // Needs at least two paragraphs. Nothing in the document changes until the scan has
            // found a header and the visual check has passed.
            if (doc == null || doc.Paragraphs.Count < 2) return false;

            int scanLimit = Math.Min(doc.Paragraphs.Count, 12);
            string leftText = "", docNum = "", dateText = "";
            bool fixedHeader = false;
            int endIdx = 0;
            // Scan state: agency lines collect in leftText, the first number line in docNum, a
            // date line in dateText, and a national or organization title sets the title flag;
            // consumed lists the paragraph indices to delete and endIdx the last one taken.
            var consumed = new List<int>();

            // Tables do not count toward the scan; the limit grows past them up to 80 paragraphs.
            int deleteLimit = Math.Min(doc.Paragraphs.Count, 80);
            for (int i = 1; i <= scanLimit; i++)
            {
                Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0)
                {
                    // A table paragraph extends the scan by one so twelve text paragraphs are
                    // still examined, up to the 80-paragraph ceiling.
                    if (scanLimit < deleteLimit) scanLimit++;
                    continue;
                }
                string raw = (p.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                if (raw.Length == 0) continue;

                string u = ConvertToUnsigned(raw).ToUpperInvariant();

                // The scan stops at the first body boundary, document title or type, subject,
                // recipient, basis or signature line. After a date has been found it also stops at
                // any line without a tab or triple space, so only two-column lines are taken after
                // the date.
                if (IsHeaderBodyBoundary(raw) || IsDocumentTitle(raw) || RegexPatterns.DocumentType.IsMatch(raw) ||
                    u.StartsWith("V/V") || u.StartsWith("VE VIEC") || u.StartsWith("VE ") || u.StartsWith("KINH GUI") ||
                    u.StartsWith("NOI NHAN") || u.StartsWith("CAN CU") || u.StartsWith("THEO ") ||
                    SignatureRebuilder.IsSignatureOrRecipientBlock(raw) ||
                    (!string.IsNullOrEmpty(dateText) && !raw.Contains("\t") && !raw.Contains("   ")))
                    break;

                string splitLeft, splitRight;
                // A line with column gaps is first tried as a left/right split; if that fails, the
                // gaps are collapsed to single spaces so the line is matched as one phrase below.
                bool isSplit = TrySplitRawHeaderLine(raw, out splitLeft, out splitRight);
                if (!isSplit && (raw.Contains("\t") || raw.Contains("   ")))
                {
                    raw = Regex.Replace(raw.Replace("\t", " "), @"\s{2,}", " ").Trim();
                    u = ConvertToUnsigned(raw).ToUpperInvariant();
                }

                if (isSplit)
                {
                    endIdx = i;
                    consumed.Add(i);
                    string rightUpper = ConvertToUnsigned(splitRight).ToUpperInvariant();
                    if (string.IsNullOrEmpty(docNum) && IsDocNumberLine(splitLeft))
                    {
                        docNum = splitLeft;
                    }
                    else
                    {
                        if (leftText.Length > 0) leftText += "\r\n";
                        leftText += splitLeft;
                    }
                    if (IsNationalOrMottoText(rightUpper))
                        fixedHeader = true;
                    else if (IsHeaderDateText(rightUpper))
                        dateText = splitRight;
                }
                else if (IsNationalOrMottoText(u) || (fixedHeader && Regex.IsMatch(u, @"^VIET\s*NAM\.?$")))
                {
                    fixedHeader = true;
                    endIdx = i;
                    consumed.Add(i);
                }
                else if (IsHeaderDateText(u))
                {
                    dateText = raw;
                    endIdx = i;
                    consumed.Add(i);
                }
                else if (string.IsNullOrEmpty(docNum) && IsDocNumberLine(raw))
                {
                    docNum = raw;
                    endIdx = i;
                    consumed.Add(i);
                }
                else
                {
                    // A line of only dashes, underscores, spaces or asterisks is consumed only
                    // after some header line was taken, so a rule above the header is left in
                    // place.
                    string strip = raw.Replace("-", "").Replace("_", "").Replace(" ", "").Replace("*", "");
                    if (strip.Length == 0 || IsSeparatorLine(raw))
                    {
                        if (endIdx > 0)
                        {
                            endIdx = i;
                            consumed.Add(i);
                        }
                    }
                    else
                    {
                        // Any other line is an agency line unless five lines are already taken, a
                        // date was found, or the line matches no agency pattern and also follows a
                        // number, is 60 characters or longer, has a period, or lacks two letters
                        // in a row. Such a line ends the scan. Example: a short line with no
                        // agency match is still taken while no number has been seen.
                        if (consumed.Count >= 5 || !string.IsNullOrEmpty(dateText) ||
                            (!RegexPatterns.AdminAgency.IsMatch(raw) && !RegexPatterns.PartyAgency.IsMatch(raw) &&
                            !RegexPatterns.MilitaryAgency.IsMatch(raw) && !RegexPatterns.YouthUnionAgency.IsMatch(raw) &&
                            (!string.IsNullOrEmpty(docNum) || raw.Length >= 60 || raw.Contains(".") || !Regex.IsMatch(raw, @"\p{L}{2,}"))))
                        {
                            break;
                        }
                        if (leftText.Length > 0) leftText += "\r\n";
                        leftText += raw;
                        endIdx = i;
                        consumed.Add(i);
                    }
                }
            }

            // Without a title, number or date the lines are not treated as a header, and nothing
            // has been changed yet.
            if (!fixedHeader && string.IsNullOrEmpty(docNum) && string.IsNullOrEmpty(dateText))
                return false;
            if (endIdx == 0)
                return false;

            // Any consumed paragraph with pictures, shapes or symbol characters cancels the
            // conversion before deletion, so those visuals survive.
            foreach (int idx in consumed)
            {
                if (HasVisualContent(doc, doc.Paragraphs[idx].Range))
                    return false;
            }

            // The new table goes where the first consumed paragraph started.
            int positionAfter = DeleteConsumedHeaderParagraphs(doc, consumed);

            positionAfter = EnsureNotAdjacentToTable(doc, positionAfter);

            Range tableRange = doc.Range(positionAfter, positionAfter);
            // The table starts with no borders; FormatExistingHeaderTable later clears borders at
            // every level.
            Table tbl = doc.Tables.Add(tableRange, 2, 2);

            tbl.Borders.Enable = 0;

            // An empty number stays empty here, since NormalizeDocNumber returns an empty string
            // for it; an empty date becomes the blank date form.
            docNum = NormalizeDocNumber(docNum, rulePack);
            dateText = NormalizeDocDate(dateText);

            // Organization packs get default agency lines when none were read and a separator line
            // unless the text already has an asterisk, and the top-right cell gets the pack's
            // organization header instead of the national title.
            if (RulePackTraits.UsesOrganizationHeader(rulePack))
            {
                string separator = RulePackTraits.GetAgencySeparator(rulePack);
                if (string.IsNullOrEmpty(leftText))
                    leftText = RulePackTraits.IsYouthUnion(rulePack) ? "TỈNH ĐOÀN...\r\nBCH ĐOÀN..." : "TỈNH ỦY...\r\nĐẢNG ỦY...";
                if (!leftText.Contains("*"))
                    leftText = leftText + "\r\n" + separator;

                tbl.Cell(1, 1).Range.Text = leftText;
                tbl.Cell(2, 1).Range.Text = docNum;
                tbl.Cell(1, 2).Range.Text = RulePackTraits.GetOrganizationHeaderText(rulePack);
                tbl.Cell(2, 2).Range.Text = dateText;
            }
            else
            {
                // Other packs get default agency lines and the national title with motto; their
                // separator is added later by FormatExistingHeaderTable.
                if (string.IsNullOrEmpty(leftText))
                    leftText = "UBND TỈNH...\r\nSỞ...";

                tbl.Cell(1, 1).Range.Text = leftText;
                tbl.Cell(2, 1).Range.Text = docNum;
                tbl.Cell(1, 2).Range.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r\nĐộc lập - Tự do - Hạnh phúc";
                tbl.Cell(2, 2).Range.Text = dateText;
            }

            // Inherited formatting is cleared before the full formatting pass, which may still
            // replace the table through RebuildHeaderCleanly when its layout checks fail.
            ResetInheritedFormatting(tbl);
            FormatExistingHeaderTable(tbl, rulePack, profile);

            return true;
        }


        /// <summary>
        /// Measures one line in Times New Roman with GDI+ on a 1x1 bitmap, in points, using the
        /// typographic string format so no padding is added. A size of zero or less, or over 200
        /// pt, is replaced by 13 pt. If GDI+ fails, the width is estimated as 0.62 of the size per
        /// character: 20 characters at 13 pt give 161.2 pt.
        /// </summary>
        internal static float MeasureLinePt(string text, float sizePt, bool bold, bool italic)
        {
            // Measured with GDI+ only; no Word calls.
            if (string.IsNullOrEmpty(text)) return 0f;
            if (sizePt <= 0f || sizePt > 200f) sizePt = 13f; // sanity guard

            try
            {
                FontStyle fontStyle = FontStyle.Regular;
                if (bold) fontStyle |= FontStyle.Bold;
                if (italic) fontStyle |= FontStyle.Italic;

                using (Bitmap bmp = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(bmp))
                using (System.Drawing.Font font = new System.Drawing.Font("Times New Roman", sizePt, fontStyle, GraphicsUnit.Point))
                {
                    g.PageUnit = GraphicsUnit.Point;
                    return g.MeasureString(text, font, int.MaxValue, StringFormat.GenericTypographic).Width;
                }
            }
            catch
            {
                return text.Length * sizePt * 0.62f;
            }
        }

        internal static float MaxLineWidthPt(Cell cell)
        {
            // Returns the width of the widest line in the cell, in points, or 0 for a null cell or
            // when every read fails. Each paragraph's size, bold, italic and all-caps settings are
            // read under their own guards; the defaults are 13 pt, bold, upright.
            float widest = 0f;
            if (cell == null) return widest;
            try
            {
                foreach (Paragraph p in cell.Range.Paragraphs)
                {
                    string text = p.Range.Text ?? "";
                    float sizePt = 13f;
                    bool bold = true, italic = false;
                    try
                    {
                        float s = p.Range.Font.Size;
                        if (s > 0 && s < 200) sizePt = s;
                    }
                    catch { }
                    // Any nonzero Bold value counts as bold, including Word's value for mixed
                    // formatting.
                    try { bold = p.Range.Font.Bold != 0; } catch { }
                    try { italic = p.Range.Font.Italic == -1; } catch { }

                    // All-caps formatting displays wider than the stored mixed-case text; measure the displayed line.
                    bool allCaps = false;
                    try { allCaps = p.Range.Font.AllCaps == -1; } catch { }

                    // Each paragraph is split on paragraph marks, line breaks and cell marks;
                    // separator and asterisk lines are left out of the measurement.
                    foreach (string line in text.Split(new[] { '\r', '\a', '\v', '\n', '\u000B' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string trimmed = line.Trim();
                        if (trimmed.Length == 0 || IsSeparatorLine(trimmed) || IsAsteriskLine(trimmed)) continue;
                        if (allCaps) trimmed = trimmed.ToUpperInvariant();
                        float w = MeasureLinePt(trimmed, sizePt, bold, italic);
                        if (w > widest) widest = w;
                    }
                }
            }
            catch { }
            return widest;
        }

        internal static void FitColumnsToContent(Table tbl, float printW, ref float col1Width, ref float col2Width)
        {
            try
            {
                // Adjusts the two column widths to measured text and writes the result back
                // through the ref parameters, which the caller passes on to the header line
                // drawing. Nothing changes for a null table, fewer than two columns, a
                // non-positive width or a left measurement of 0.
                if (tbl == null || tbl.Columns.Count < 2 || printW <= 0f) return;

                float w1 = MaxLineWidthPt(tbl.Cell(1, 1));
                // The right measurement covers both the title cell and the date cell in row 2;
                // each measured width then gets 3 pt added.
                float w2 = MaxLineWidthPt(tbl.Cell(1, 2));
                if (tbl.Rows.Count >= 2)
                {
                    try { w2 = Math.Max(w2, MaxLineWidthPt(tbl.Cell(2, 2))); } catch { }
                }
                if (w1 <= 0f) return; // measurement failed — keep the proportional widths

                w1 += 3f;
                w2 += 3f;
                
                // Right-column protection: if the right text (plus 4% margin) would wrap, widen the right column and shrink the left.
                float meas2Unwrapped = w2 * 1.04f;
                // Right-column rule first: when the right text with a 4% margin is wider than the
                // current right column yet leaves at least 50 mm, the leftover after both texts is
                // shared evenly. Example in points: printable 467, right column 300, right text
                // 293 and left text 153 after padding; 293 × 1.04 = 304.72 exceeds 300, the
                // leftover is 9.28, so the right needs 309.36 and the left gets floor(157.64) =
                // 157, the right 310, when the 50 mm checks pass.
                if (meas2Unwrapped > col2Width && meas2Unwrapped < printW - UnitConverter.MmToPt(50f))
                {
                    float rem = printW - meas2Unwrapped - w1;
                    float req2Final = rem >= 0 ? (meas2Unwrapped + rem / 2f) : meas2Unwrapped;
                    float final1 = printW - req2Final;
                    // The left column must keep at least 50 mm; otherwise the right-column rule is
                    // dropped and the agency rule below runs.
                    if (final1 >= UnitConverter.MmToPt(50f))
                    {
                        col1Width = (float)Math.Floor(final1);
                        col2Width = printW - col1Width;
                        tbl.PreferredWidth = col1Width + col2Width;
                        try { tbl.Columns[1].Width = col1Width; } catch { }
                        try { tbl.Columns[2].Width = col2Width; } catch { }
                        for (int ri = 1; ri <= tbl.Rows.Count; ri++)
                        {
                            try { if (tbl.Rows[ri].Cells.Count >= 2) { tbl.Rows[ri].Cells[1].Width = col1Width; tbl.Rows[ri].Cells[2].Width = col2Width; } } catch { }
                        }
                        return;
                    }
                }
                
                // Agency rule: the left column grows to the measured agency width only if it is
                // too narrow now and the right text still fits in what remains. Example in points:
                // printable 467, left 161, agency text 183 and right text 250 after padding give a
                // left column of 183 and a right one of 284; with right text 293 the change is
                // rejected because 284 is less than 293.
                if (w1 <= col1Width) return;                      // agency column still fits — keep as-is
                if (printW - w1 < w2) return;                     // no feasible split; keep proportional

                float newW1 = (float)Math.Ceiling(w1);
                float newW2 = printW - newW1;
                if (newW2 < w2) return;

                col1Width = newW1;
                col2Width = newW2;
                tbl.PreferredWidth = col1Width + col2Width;
                try { tbl.Columns[1].Width = col1Width; } catch { }
                try { tbl.Columns[2].Width = col2Width; } catch { }
                for (int ri = 1; ri <= tbl.Rows.Count; ri++)
                {
                    try
                    {
                        if (tbl.Rows[ri].Cells.Count >= 2)
                        {
                            tbl.Rows[ri].Cells[1].Width = col1Width;
                            tbl.Rows[ri].Cells[2].Width = col2Width;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        internal static void FitPreservedHeaderColumns(Table table)
        {
            // Applies to a table kept as it is: no visuals, a national header in its text, exactly
            // two columns with two cells in every row, and a printable width over 140 mm. Errors
            // end the method quietly.
            if (table == null || HasVisualContent(table.Range.Document, table.Range)) return;
            if (!RegexPatterns.NationalHeader.IsMatch(table.Range.Text)) return;
            try
            {
                if (table.Columns.Count != 2) return;
                foreach (Row row in table.Rows) if (row.Cells.Count != 2) return;
                PageSetup ps = table.Range.Sections[1].PageSetup;
                float printable = ps.PageWidth - ps.LeftMargin - ps.RightMargin;
                if (printable <= UnitConverter.MmToPt(140f)) return;
                // The right width comes from the widest national, motto or date line in column 2;
                // a font size out of range counts as 14 pt.
                float right = 0f;
                foreach (Row row in table.Rows)
                    foreach (Paragraph paragraph in row.Cells[2].Range.Paragraphs)
                        foreach (string raw in (paragraph.Range.Text ?? "").Split(new[] { '\r', '\n', '\v', '\a' }))
                        {
                            string value = raw.Trim();
                            string u = ConvertToUnsigned(value).ToUpperInvariant();
                            if (!HeaderRebuilder.IsNationalOrMottoText(u) && !IsHeaderDateText(value)) continue;
                            float size = paragraph.Range.Font.Size;
                            if (size <= 0f || size > 100f) size = 14f;
                            right = Math.Max(right, MeasureLinePt(value, size, paragraph.Range.Font.Bold != 0,
                                paragraph.Range.Font.Italic == -1));
                        }
                if (right <= 0f) return;
                // The right column gets at least 105 mm, or the widest line plus 4% and 3 pt; if
                // that would leave the left column under 40 mm, widths are not touched.
                float rightWidth = Math.Max(UnitConverter.MmToPt(105f), right * 1.04f + 3f);
                if (rightWidth > printable - UnitConverter.MmToPt(40f)) return;
                // Autofit is turned off and both columns are set so the table fills the printable
                // width exactly, starting at the left margin.
                table.AllowAutoFit = false;
                table.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPoints;
                table.PreferredWidth = printable;
                table.Rows.SetLeftIndent(0f, WdRulerStyle.wdAdjustNone);
                table.Columns[1].SetWidth(printable - rightWidth, WdRulerStyle.wdAdjustNone);
                table.Columns[2].SetWidth(rightWidth, WdRulerStyle.wdAdjustNone);
            }
            catch { }
        }

        /// <summary>
        /// Applies all premium visual formatting (agency underlines, calendar confirm, reminder borders) to an existing header table.
        /// </summary>
        public static void FormatExistingHeaderTable(Table tbl, RulePackType rulePack, ProfileModel profile = null)
        {
            if (tbl == null) return;

            // A table with visuals or body lines keeps its structure; it only gets the profile's
            // semantic formatting, when a profile was given.
            if (HasVisualContent(tbl.Range.Document, tbl.Range) || HeaderContainsBodyContent(tbl))
            {
                if (profile != null)
                    SemanticComponentFormatter.Apply(tbl.Range.Document, profile, tbl.Range,
                        fillAddressCell: false, fillName: false);
                return;
            }
            try
            {
                // Colour, highlight and strike-through carried over from pasted text are cleared
                // first. So is all caps: the cell rewrites below would spread it from the first
                // line to the motto and separators; ApplyAgencyAllCaps puts it back on the agency.
                tbl.Range.Font.ColorIndex = WdColorIndex.wdAuto;
                tbl.Range.HighlightColorIndex = WdColorIndex.wdAuto;
                tbl.Range.Font.StrikeThrough = 0;
                tbl.Range.Font.DoubleStrikeThrough = 0;
                tbl.Range.Font.AllCaps = 0;
            }
            catch { }

            try
            {
                Range tableRange = tbl.Cell(1, 1).Range;
                string tableTextToFix = tableRange.Text ?? "";
                // Manual line breaks (character 11) in the agency cell become paragraph marks,
                // right to left so earlier offsets stay valid; every later step treats each agency
                // line as its own paragraph.
                for (int i = tableTextToFix.Length - 1; i >= 0; i--)
                {
                    if (tableTextToFix[i] == 11)
                    {
                        Range fixRange = tbl.Range.Document.Range(tableRange.Start + i, tableRange.Start + i + 1);
                        fixRange.Text = "\r";
                    }
                }

                // A rebuild happens only when extraction found an agency, a number or a real date,
                // the blank date form meaning none was found. RebuildHeaderCleanly deletes this
                // table, so formatting stops here.
                if (NeedsRebuild(tbl, rulePack))
                {
                    Document doc = tbl.Range.Document;
                    var data = ComponentDataExtractor.ExtractHeaderData(doc, tbl, rulePack);

                    // Without a found date, DateText holds the blank date form.
                    if (data != null && (data.HasExtractedAgency || !string.IsNullOrEmpty(data.DocNumber) || data.DateText != NormalizeDocDate(null)))
                    {
                        RebuildHeaderCleanly(doc, data, rulePack, tbl, profile);
                        return;
                    }
                }

                // Borders are cleared at table, row, cell and paragraph level, each border under
                // its own guard, so a border set at any level does not survive.
                tbl.Borders.Enable = 0;
                WdBorderType[] tblBs = new WdBorderType[]
                {
                    WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom,
                    WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight,
                    WdBorderType.wdBorderHorizontal, WdBorderType.wdBorderVertical
                };
                foreach (var b in tblBs) { try { tbl.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { } }

                // Set widths, no text wrapping, left aligned at the margin, rows that do not break
                // across pages, and keep-with-next so the header stays on the page with the text
                // after it.
                tbl.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitFixed);
                tbl.Rows.WrapAroundText = 0;
                tbl.Rows.LeftIndent = 0f;
                tbl.Rows.Alignment = WdRowAlignment.wdAlignRowLeft;
                tbl.Rows.AllowBreakAcrossPages = 0;
                tbl.Range.ParagraphFormat.KeepWithNext = -1;

                tbl.LeftPadding = 0f;
                tbl.RightPadding = 0f;
                tbl.TopPadding = 0f;
                tbl.BottomPadding = 0f;

                for (int r = 1; r <= tbl.Rows.Count; r++)
                {
                    Row row = tbl.Rows[r];
                    try { row.Borders.Enable = 0; } catch { }
                    WdBorderType[] rBs = new WdBorderType[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight, WdBorderType.wdBorderHorizontal };
                    foreach (var b in rBs) { try { row.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { } }

                    for (int c = 1; c <= row.Cells.Count; c++)
                    {
                        Cell cell = row.Cells[c];
                        try { cell.Borders.Enable = 0; } catch { }
                        WdBorderType[] cBs = new WdBorderType[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight, WdBorderType.wdBorderDiagonalDown, WdBorderType.wdBorderDiagonalUp };
                        foreach (var b in cBs) { try { cell.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { } }

                        cell.LeftPadding = 0f;
                        cell.RightPadding = 0f;
                        cell.TopPadding = 0f;
                        cell.BottomPadding = 0f;

                        foreach (Paragraph p in cell.Range.Paragraphs)
                        {
                            try { p.Range.ParagraphFormat.Borders.Enable = 0; } catch { }
                            WdBorderType[] pBs = new WdBorderType[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight };
                            foreach (var b in pBs) { try { p.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { } }
                        }
                    }
                }

                // Printable width, falling back to 165 mm when the page setup is out of range
                bool usesOrganizationHeader = RulePackTraits.UsesOrganizationHeader(rulePack);
                float printW = 0f;
                try { printW = tbl.Range.Document.PageSetup.PageWidth - tbl.Range.Document.PageSetup.LeftMargin - tbl.Range.Document.PageSetup.RightMargin; } catch { }
                // The printable width comes from the document's page setup; values under 140 mm or
                // over 200 mm, including a failed read left at 0, are replaced by 165 mm.
                if (printW < UnitConverter.MmToPt(140f) || printW > UnitConverter.MmToPt(200f)) printW = UnitConverter.MmToPt(165f);
                
                float col2WidthCalc;
                float col1WidthCalc;

                // Turn a single-row header into a standard 2x2 table before spacing is formatted
                if (tbl.Rows.Count == 1 && tbl.Columns.Count >= 2)
                {
                    // A one-row table is split into two rows. The left cell is sorted into the
                    // first number line, a subject, an asterisk flag and agency lines; recipient
                    // and separator lines are dropped. The right cell gives the first date line
                    // and the remaining title lines.
                    List<string> pRowOneSegments = new List<string>();
                    string rawDocNum = "";
                    string rawSubject = "";
                    bool pRowOneHasMedia = false;

                    for (int k = 1; k <= tbl.Cell(1, 1).Range.Paragraphs.Count; k++)
                    {
                        string text = (tbl.Cell(1, 1).Range.Paragraphs[k].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        if (string.IsNullOrEmpty(text)) continue;
                        
                        string u = ConvertToUnsigned(text).ToUpperInvariant();
                        if (u.StartsWith("KINH GUI") || u.StartsWith("KINH TRINH") || RegexPatterns.DirectRecipient.IsMatch(text)) continue;
                        
                        // If a paragraph contains the document number, extract it
                        if (IsDocNumberLine(text))
                        {
                            if (string.IsNullOrEmpty(rawDocNum))
                                rawDocNum = text;
                            continue;
                        }

                        // Check if this paragraph contains the dispatch subject 'V/v' or if we are already capturing one
                        if (RegexPatterns.DispatchSubject.IsMatch(text) || u.StartsWith("V/V ") || u.StartsWith("V/V:") || u.StartsWith("V/V.") || !string.IsNullOrEmpty(rawSubject))
                        {
                            if (string.IsNullOrEmpty(rawSubject))
                                rawSubject = text;
                            else
                                rawSubject = rawSubject + " " + text;
                            continue;
                        }

                        if (IsAsteriskLine(text))
                        {
                            pRowOneHasMedia = true;
                            continue;
                        }

                        if (IsSeparatorLine(text)) continue;
                        
                        pRowOneSegments.Add(text);
                    }

                    List<string> pRowTwoSegments = new List<string>();
                    string rawDate = "";
                    for (int k = 1; k <= tbl.Cell(1, 2).Range.Paragraphs.Count; k++)
                    {
                        string text = (tbl.Cell(1, 2).Range.Paragraphs[k].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        if (string.IsNullOrEmpty(text)) continue;
                        string u = ConvertToUnsigned(text).ToUpperInvariant();
                        if (IsHeaderDateText(u))
                        {
                            if (string.IsNullOrEmpty(rawDate)) rawDate = text;
                        }
                        else
                        {
                            pRowTwoSegments.Add(text);
                        }
                    }

                    // The second row is added only when a number or a date was found; otherwise
                    // the single row is left as it is.
                    if (!string.IsNullOrEmpty(rawDocNum) || !string.IsNullOrEmpty(rawDate))
                    {
                        try
                        {
                            // Append the number/date row below row 1
                            Row newRow = tbl.Rows.Add(Type.Missing);

                            if (usesOrganizationHeader)
                            {
                                // Organization headers always close the agency block with the agency separator.
                                if (!pRowOneHasMedia && pRowOneSegments.Count > 0) pRowOneHasMedia = true;
                                if (pRowOneHasMedia) pRowOneSegments.Add(RulePackTraits.GetAgencySeparator(rulePack));
                                tbl.Cell(1, 1).Range.Text = string.Join("\r", pRowOneSegments);
                                tbl.Cell(1, 2).Range.Text = RulePackTraits.GetOrganizationHeaderText(rulePack);
                            }
                            else
                            {
                                // Other packs end the agency lines with a solid separator, and a
                                // title cell left empty gets the national title and motto.
                                if (pRowOneSegments.Count > 0)
                                    pRowOneSegments.Add(UnderlineFormatter.CreateSolidSeparator(7));
                                tbl.Cell(1, 1).Range.Text = string.Join("\r", pRowOneSegments);
                                if (pRowTwoSegments.Count == 0)
                                {
                                    pRowTwoSegments.Add("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM");
                                    pRowTwoSegments.Add("Độc lập - Tự do - Hạnh phúc");
                                }
                                tbl.Cell(1, 2).Range.Text = string.Join("\r", pRowTwoSegments);
                            }

                            // Row 2 gets the normalized number, or the pack's blank number, with
                            // the subject below it, and the normalized date or nothing.
                            string newNumText = !string.IsNullOrEmpty(rawDocNum) ? NormalizeDocNumber(rawDocNum, rulePack) : EmptyNumberPlaceholder(rulePack);
                            if (!string.IsNullOrEmpty(rawSubject))
                                newNumText = newNumText + "\r" + rawSubject;
                            newRow.Cells[1].Range.Text = newNumText;
                            newRow.Cells[2].Range.Text = !string.IsNullOrEmpty(rawDate) ? NormalizeDocDate(rawDate) : "";
                        }
                        catch { }
                    }
                }

                // Clean the agency cell of number and subject lines and rebuild the national cell.
                string agencySubject = "";
                // With two or more rows the agency cell is rewritten without number, recipient,
                // subject, separator and asterisk lines, then one separator is appended. A subject
                // found here is kept in agencySubject and moved to row 2 later, when row 2 has
                // none.
                if (tbl.Rows.Count >= 2 && tbl.Columns.Count >= 2)
                {
                    try
                    {
                        List<string> agencyLines = new List<string>();
                        for (int k = 1; k <= tbl.Cell(1, 1).Range.Paragraphs.Count; k++)
                        {
                            string text = (tbl.Cell(1, 1).Range.Paragraphs[k].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                            if (string.IsNullOrEmpty(text)) continue;

                            string u = ConvertToUnsigned(text).ToUpperInvariant();
                            if (u.StartsWith("KINH GUI") || u.StartsWith("KINH TRINH") || RegexPatterns.DirectRecipient.IsMatch(text) || IsDocNumberLine(text)) continue;

                            if (RegexPatterns.DispatchSubject.IsMatch(text) || u.StartsWith("V/V ") || u.StartsWith("V/V:") || u.StartsWith("V/V.") || !string.IsNullOrEmpty(agencySubject))
                            {
                                if (string.IsNullOrEmpty(agencySubject))
                                    agencySubject = text;
                                else
                                    agencySubject = agencySubject + " " + text;
                            }
                            else if (!IsSeparatorLine(text) && !IsAsteriskLine(text))
                            {
                                agencyLines.Add(text);
                            }
                        }

                        if (agencyLines.Count > 0)
                        {
                            if (usesOrganizationHeader)
                            {
                                string agencySeparator = RulePackTraits.GetAgencySeparator(rulePack);
                                if (!agencyLines.Contains(agencySeparator))
                                    agencyLines.Add(agencySeparator);
                            }
                            else
                            {
                                agencyLines.Add(UnderlineFormatter.CreateSolidSeparator(7));
                            }
                            tbl.Cell(1, 1).Range.Text = string.Join("\r", agencyLines);
                        }
                    }
                    catch { }

                    try
                    {
                        // Organization packs replace the right cell with the pack header. Other
                        // packs move a date found in the title cell into row 2 when that cell is
                        // empty, and rewrite the title lines with "VIỆT" and "NAM" joined when the
                        // title wrapped between them.
                        if (usesOrganizationHeader)
                        {
                            tbl.Cell(1, 2).Range.Text = RulePackTraits.GetOrganizationHeaderText(rulePack);
                        }
                        else
                        {
                            List<string> nationalLines = new List<string>();
                            string cellDate = "";
                            for (int k = 1; k <= tbl.Cell(1, 2).Range.Paragraphs.Count; k++)
                            {
                                string text = (tbl.Cell(1, 2).Range.Paragraphs[k].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                                if (string.IsNullOrEmpty(text)) continue;
                                string u = ConvertToUnsigned(text).ToUpperInvariant();
                                if (IsHeaderDateText(u))
                                    cellDate = text;
                                else
                                    nationalLines.Add(text);
                            }

                            if (!string.IsNullOrEmpty(cellDate) && tbl.Rows.Count >= 2)
                            {
                                string existingDate = (tbl.Cell(2, 2).Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                                if (string.IsNullOrEmpty(existingDate))
                                    tbl.Cell(2, 2).Range.Text = NormalizeDocDate(cellDate);
                            }

                            if (nationalLines.Count > 0)
                            {
                                string nationalText = string.Join("\r", nationalLines);
                                nationalText = Regex.Replace(nationalText, @"(CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT|CONG HOA XA HOI CHU NGHIA VIET)\s*[\r\n\v]+\s*NAM", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", RegexOptions.IgnoreCase);
                                tbl.Cell(1, 2).Range.Text = nationalText;
                            }
                        }
                    }
                    catch { }
                }

                // Size the columns from the printable width; long agency lines keep the left column at least 60 mm.
                string cellText = "";
                // hasLongUnit is true when any line of the agency cell other than number,
                // separator or asterisk lines has 23 or more characters; it raises the left-column
                // floor and lowers the default agency font sizes.
                try { cellText = tbl.Cell(1, 1).Range.Text ?? ""; } catch { }
                bool hasLongUnit = false;
                string[] lines = cellText.Split(new[] { '\r', '\n', '\a' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string l in lines)
                {
                    string trimmed = l.Trim();
                    if (trimmed.Length >= 23 && !IsDocNumberLine(trimmed) && !IsSeparatorLine(trimmed) && !IsAsteriskLine(trimmed))
                    {
                        hasLongUnit = true;
                        break;
                    }
                }

                float dynNumberSpacerPt;
                // Organization packs give the right column 80 mm, or 78 mm below 160 mm printable,
                // and the left the rest, at least 84 mm. Other packs give the right 106 mm from
                // 165 mm printable, with the left raised to 60 mm for long agency names, 105 mm
                // from 158 mm, and 104 mm below. Example: at 165 mm printable the left is 59 mm;
                // with a long agency line it becomes 60 mm and the right 105 mm.
                if (usesOrganizationHeader)
                {
                    dynNumberSpacerPt = UnitConverter.MmToPt(80f);
                    if (printW < UnitConverter.MmToPt(160f)) dynNumberSpacerPt = UnitConverter.MmToPt(78f);
                    col2WidthCalc = dynNumberSpacerPt;
                    col1WidthCalc = printW - col2WidthCalc;
                    if (col1WidthCalc < UnitConverter.MmToPt(84f))
                    {
                        col1WidthCalc = UnitConverter.MmToPt(84f);
                        col2WidthCalc = printW - col1WidthCalc;
                    }
                }
                else
                {
                    dynNumberSpacerPt = UnitConverter.MmToPt(106f);
                    if (printW >= UnitConverter.MmToPt(165f))
                    {
                        col2WidthCalc = dynNumberSpacerPt;
                        col1WidthCalc = printW - col2WidthCalc;
                        if (hasLongUnit && col1WidthCalc < UnitConverter.MmToPt(60f))
                        {
                            col1WidthCalc = UnitConverter.MmToPt(60f);
                            col2WidthCalc = printW - col1WidthCalc;
                        }
                    }
                    else if (printW >= UnitConverter.MmToPt(158f))
                    {
                        col2WidthCalc = UnitConverter.MmToPt(105f);
                        col1WidthCalc = printW - col2WidthCalc;
                    }
                    else
                    {
                        col2WidthCalc = UnitConverter.MmToPt(104f);
                        col1WidthCalc = printW - col2WidthCalc;
                    }
                }

                try { tbl.Rows.LeftIndent = 0f; } catch { }
                try { tbl.Rows.Alignment = WdRowAlignment.wdAlignRowLeft; } catch { }
                // Widths are set at table, column and cell level with padding cleared, and autofit
                // is turned off so Word keeps them.
                tbl.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPoints;
                tbl.PreferredWidth = col1WidthCalc + col2WidthCalc;

                try { tbl.Columns[1].Width = col1WidthCalc; } catch { }
                try { tbl.Columns[2].Width = col2WidthCalc; } catch { }

                tbl.LeftPadding = 0f;
                tbl.RightPadding = 0f;
                tbl.TopPadding = 0f;
                tbl.BottomPadding = 0f;
                try
                {
                    tbl.AllowAutoFit = false;
                    tbl.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitFixed);
                }
                catch { }

                for (int ri = 1; ri <= tbl.Rows.Count; ri++)
                {
                    if (tbl.Rows[ri].Cells.Count >= 2)
                    {
                        try
                        {
                            tbl.Rows[ri].Cells[1].LeftPadding = 0f; tbl.Rows[ri].Cells[1].RightPadding = 0f; tbl.Rows[ri].Cells[1].TopPadding = 0f; tbl.Rows[ri].Cells[1].BottomPadding = 0f;
                            tbl.Rows[ri].Cells[2].LeftPadding = 0f; tbl.Rows[ri].Cells[2].RightPadding = 0f; tbl.Rows[ri].Cells[2].TopPadding = 0f; tbl.Rows[ri].Cells[2].BottomPadding = 0f;
                            tbl.Rows[ri].Cells[1].Width = col1WidthCalc;
                            tbl.Rows[ri].Cells[2].Width = col2WidthCalc;
                        }
                        catch { }
                    }
                }

                Cell c1r1 = tbl.Cell(1, 1);
                c1r1.Borders.Enable = 0;
                WdBorderType[] c1Bs = new WdBorderType[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight };
                foreach (var b in c1Bs) { try { c1r1.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { } }

                c1r1.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                c1r1.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                c1r1.Range.ParagraphFormat.SpaceBefore = 0f;
                c1r1.Range.ParagraphFormat.SpaceAfter = 0f;
                c1r1.Range.ParagraphFormat.FirstLineIndent = 0f;
                c1r1.Range.ParagraphFormat.LeftIndent = 0f;
                c1r1.Range.ParagraphFormat.RightIndent = 0f;
                c1r1.Range.Font.Name = "Times New Roman";

                // Classifies each agency-cell paragraph as a number, asterisk or separator line,
                // the last of each kind winning, or else as an agency line when it has text.
                int paraCount = c1r1.Range.Paragraphs.Count;
                int numParaIdx = -1, starParaIdx = -1, sepParaIdx = -1;
                List<int> pRowOneIndices = new List<int>();
                List<string> pRowOneRawTexts = new List<string>();
                string docNumValue = "";

                for (int i = 1; i <= paraCount; i++)
                {
                    string t1 = (c1r1.Range.Paragraphs[i].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    if (IsDocNumberLine(t1))
                    {
                        numParaIdx = i;
                        docNumValue = t1;
                    }
                    else if (IsAsteriskLine(t1))
                    {
                        starParaIdx = i;
                    }
                    else if (IsSeparatorLine(t1))
                    {
                        sepParaIdx = i;
                    }
                    else if (t1.Length > 0)
                    {
                        pRowOneIndices.Add(i);
                        pRowOneRawTexts.Add(t1);
                    }
                }

                // Non-organization packs: restore a missing solid separator under the agency lines.
                if (!usesOrganizationHeader && sepParaIdx <= 0 && pRowOneRawTexts.Count > 0)
                {
                    try
                    {
                        List<string> recoveredSegments = new List<string>();
                        for (int i = 0; i < pRowOneRawTexts.Count; i++)
                            recoveredSegments.Add(pRowOneRawTexts[i]);

                        recoveredSegments.Add(UnderlineFormatter.CreateSolidSeparator(7));
                        if (!string.IsNullOrEmpty(docNumValue))
                            recoveredSegments.Add(NormalizeDocNumber(docNumValue, rulePack));

                        c1r1.Range.Text = string.Join("\r", recoveredSegments);

                        paraCount = c1r1.Range.Paragraphs.Count;
                        pRowOneIndices.Clear();
                        for (int z = 1; z <= pRowOneRawTexts.Count; z++)
                            pRowOneIndices.Add(z);
                        sepParaIdx = pRowOneRawTexts.Count + 1;
                        numParaIdx = string.IsNullOrEmpty(docNumValue) ? -1 : (pRowOneRawTexts.Count + 2);
                    }
                    catch { }
                }

                // Organization packs: restore a missing agency separator under the agency lines.
                if (usesOrganizationHeader && starParaIdx <= 0 && pRowOneRawTexts.Count > 0)
                {
                    try
                    {
                        List<string> recoveredSegments = new List<string>();
                        for (int i = 0; i < pRowOneRawTexts.Count; i++)
                            recoveredSegments.Add(pRowOneRawTexts[i]);

                        recoveredSegments.Add(RulePackTraits.GetAgencySeparator(rulePack));
                        if (!string.IsNullOrEmpty(docNumValue))
                            recoveredSegments.Add(NormalizeDocNumber(docNumValue, rulePack));

                        c1r1.Range.Text = string.Join("\r", recoveredSegments);

                        paraCount = c1r1.Range.Paragraphs.Count;
                        pRowOneIndices.Clear();
                        for (int z = 1; z <= pRowOneRawTexts.Count; z++)
                            pRowOneIndices.Add(z);
                        starParaIdx = pRowOneRawTexts.Count + 1;
                        numParaIdx = string.IsNullOrEmpty(docNumValue) ? -1 : (pRowOneRawTexts.Count + 2);
                    }
                    catch { }
                }

                // The issuing-agency lines are picked from the agency indices found or set above.
                HashSet<int> issuingAgencyIndices = IdentifyIssuingAgencyParaIndices(c1r1, pRowOneIndices);

                // Style the agency cell: issuing agency bold, superior agency regular, separator and number lines normalized
                if (usesOrganizationHeader)
                {
                    // Paragraphs are walked from last to first because rewriting or emptying one
                    // can change the paragraph count, and lower indices stay valid that way.
                    for (int i = c1r1.Range.Paragraphs.Count; i >= 1; i--)
                    {
                        Paragraph p = c1r1.Range.Paragraphs[i];
                        string ptTextNew = (p.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();

                        p.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        p.Format.FirstLineIndent = 0f;
                        p.Format.LeftIndent = 0f;
                        p.Format.RightIndent = 0f;
                        p.Format.SpaceBefore = 0f;
                        p.Format.SpaceAfter = 0f;
                        p.Range.Font.Name = "Times New Roman";
                        p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                        try { p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }

                        if (i == numParaIdx)
                        {
                            // The number line is normalized again, which leaves a normalized line
                            // unchanged: "Số: 12/BC" loses its prefix to "12/BC" and gets it back.
                            // Its size comes from the profile, else 14 pt, upright and not bold.
                            p.Range.Text = NormalizeDocNumber(ptTextNew, rulePack) + "\r";
                            p.Range.Font.Size = profile != null
                                ? profile.GetComponentStyle(SemanticRole.DocumentNumber).SizePt
                                : 14f;
                            p.Range.Font.Bold = 0;
                            p.Range.Font.Italic = 0;
                        }
                        else if (i == starParaIdx || IsAsteriskLine(ptTextNew))
                        {
                            // Any asterisk line is rewritten to the pack's separator text when it
                            // differs, at 14 pt.
                            string separatorText = RulePackTraits.GetAgencySeparator(rulePack);
                            if (ptTextNew != separatorText) p.Range.Text = separatorText + "\r";
                            p.Range.Font.Size = 14f;
                            p.Range.Font.Bold = 0;
                            p.Range.Font.Italic = 0;
                        }
                        else if (issuingAgencyIndices.Contains(i))
                        {
                            p.Range.Font.Size = profile != null
                                ? profile.GetComponentStyle(SemanticRole.IssuingAgency).SizePt
                                : 14f;
                            p.Range.Font.Bold = -1;
                            p.Range.Font.Italic = 0;
                        }
                        else if (pRowOneIndices.Contains(i))
                        {
                            p.Range.Font.Size = profile != null
                                ? profile.GetComponentStyle(SemanticRole.SuperiorAgency).SizePt
                                : 14f;
                            p.Range.Font.Bold = 0;
                            p.Range.Font.Italic = 0;
                        }
                        else if (ptTextNew.Length == 0)
                        {
                            // An empty paragraph with no role is emptied, which removes it from
                            // the cell.
                            try { p.Range.Text = ""; } catch { }
                        }
                    }
                }
                else
                {
                    // Issuing-agency size: the profile's value, else 13 pt for the TT68_2023_BQP
                    // pack, else 12 pt when an agency line is long and 13 pt otherwise.
                    float baseSize = profile != null
                        ? profile.GetComponentStyle(SemanticRole.IssuingAgency).SizePt
                        : (rulePack == RulePackType.TT68_2023_BQP ? 13f : (hasLongUnit ? 12f : 13f));
                    for (int i = c1r1.Range.Paragraphs.Count; i >= 1; i--)
                    {
                        Paragraph p = c1r1.Range.Paragraphs[i];
                        string ptTextNew = (p.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        // ut is the text without separator characters and spaces; when nothing is
                        // left and the paragraph holds no number, issuing-agency or separator
                        // role, it is removed. A one-character dash line is removed too, since
                        // IsSeparatorLine needs at least two characters.
                        string ut = ptTextNew.Replace("-", "").Replace("—", "").Replace("_", "").Replace("*", "").Replace(" ", "").Replace("–", "").Replace("–", "").Replace("―", "").Replace("─", "").Replace("―", "").Replace("─", "");

                        // Delete empty or dash-only placeholder paragraphs that carry no role
                        if (ut.Length == 0 && i != numParaIdx && !issuingAgencyIndices.Contains(i) && i != sepParaIdx && !IsSeparatorLine(ptTextNew))
                        {
                            try { p.Range.Text = ""; continue; } catch { continue; }
                        }

                        p.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        p.Format.FirstLineIndent = 0f;
                        p.Format.LeftIndent = 0f;
                        p.Format.RightIndent = 0f;
                        p.Format.SpaceBefore = 0f;
                        p.Format.SpaceAfter = 0f;
                        p.Range.Font.Name = "Times New Roman";
                        p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                        try { p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }

                        if (i == numParaIdx)
                        {
                            // Non-organization number lines are normalized again and set to 13 pt,
                            // upright and not bold.
                            p.Range.Text = NormalizeDocNumber(ptTextNew, rulePack) + "\r";
                            p.Range.Font.Size = 13f;
                            p.Range.Font.Bold = 0;
                            p.Range.Font.Italic = 0;
                        }
                        else if (i == sepParaIdx || IsSeparatorLine(ptTextNew))
                        {
                            // Every separator line is replaced by a solid separator at 10 pt bold,
                            // so all headers show the same mark; one already solid is kept, since
                            // rewriting the cell's last paragraph would add an empty one.
                            if (ptTextNew != UnderlineFormatter.CreateSolidSeparator(7)) p.Range.Text = UnderlineFormatter.CreateSolidSeparator(7) + "\r";
                            p.Range.Font.Size = 10f;
                            p.Range.Font.Bold = -1;
                            p.Range.Font.Italic = 0;
                        }
                        else if (issuingAgencyIndices.Contains(i))
                        {
                            p.Range.Font.Size = baseSize;
                            p.Range.Font.Bold = -1;
                            p.Range.Font.Italic = 0;
                        }
                        else if (pRowOneIndices.Contains(i))
                        {
                            // Superior-agency size: the profile's value, else 13 pt for
                            // TT68_2023_BQP, else 12 pt for a line of 25 or more characters or a
                            // long-unit header and 13 pt otherwise.
                            if (profile != null)
                            {
                                p.Range.Font.Size = profile.GetComponentStyle(SemanticRole.SuperiorAgency).SizePt;
                            }
                            else
                            {
                                if (rulePack != RulePackType.TT68_2023_BQP)
                                {
                                    if (ptTextNew.Length >= 25 || hasLongUnit) { p.Range.Font.Size = 12f; }
                                    else { p.Range.Font.Size = 13f; }
                                }
                                else { p.Range.Font.Size = 13f; }
                            }
                            p.Range.Font.Bold = 0;
                            p.Range.Font.Italic = 0;
                        }
                    }
                }

                Cell c1r2 = tbl.Cell(1, 2);
                c1r2.Borders.Enable = 0;
                WdBorderType[] c12Bs = new WdBorderType[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight };
                foreach (var b in c12Bs) { try { c1r2.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { } }

                c1r2.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                c1r2.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                c1r2.Range.ParagraphFormat.SpaceBefore = 0f;
                c1r2.Range.ParagraphFormat.SpaceAfter = 0f;
                c1r2.Range.ParagraphFormat.FirstLineIndent = 0f;
                c1r2.Range.ParagraphFormat.LeftIndent = 0f;
                c1r2.Range.ParagraphFormat.RightIndent = 0f;
                c1r2.Range.Font.Name = "Times New Roman";

                // A title wrapped as "VIỆT" with "NAM" on the next line is joined before the date
                // is looked for.
                string normalizedR2C2 = (c1r2.Range.Text ?? "").Replace("\a", "");
                if (normalizedR2C2.Contains("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT") || normalizedR2C2.Contains("CONG HOA XA HOI CHU NGHIA VIET"))
                {
                    string fixedR2C2 = Regex.Replace(normalizedR2C2, @"(CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT|CONG HOA XA HOI CHU NGHIA VIET)\s*[\r\n\v]+\s*NAM", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", RegexOptions.IgnoreCase);
                    if (fixedR2C2 != normalizedR2C2)
                    {
                        c1r2.Range.Text = fixedR2C2;
                    }
                }

                // dateParaIdx is the first paragraph of the right cell that reads as a date, or
                // -1.
                int r2cnt = c1r2.Range.Paragraphs.Count;
                int dateParaIdx = -1;
                for (int i = 1; i <= r2cnt; i++)
                {
                    string dt = (c1r2.Range.Paragraphs[i].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    string du = ConvertToUnsigned(dt).ToUpperInvariant();
                    if (IsHeaderDateText(du))
                    {
                        dateParaIdx = i;
                        break;
                    }
                }

                if (usesOrganizationHeader)
                {
                    // With a second row the date lives there, so the right cell holds only the
                    // pack header, bold, sized from the profile or 15 pt.
                    if (tbl.Rows.Count >= 2)
                    {
                        c1r2.Range.Text = RulePackTraits.GetOrganizationHeaderText(rulePack);
                        c1r2.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        c1r2.Range.ParagraphFormat.FirstLineIndent = 0f;
                        c1r2.Range.ParagraphFormat.LeftIndent = 0f;
                        c1r2.Range.ParagraphFormat.RightIndent = 0f;
                        c1r2.Range.ParagraphFormat.SpaceBefore = 0f;
                        c1r2.Range.ParagraphFormat.SpaceAfter = 0f;
                        c1r2.Range.Font.Name = "Times New Roman";
                        c1r2.Range.Font.Size = profile != null
                            ? profile.GetComponentStyle(SemanticRole.PartyHeader).SizePt
                            : 15f;
                        c1r2.Range.Font.Bold = -1;
                        c1r2.Range.Font.Italic = 0;
                        c1r2.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                    }
                    else
                    {
                        // One-row organization headers keep their paragraphs: a date paragraph is
                        // set italic, the first paragraph or one with a party or youth union name
                        // becomes the pack header, and an empty paragraph shrinks to 6 pt.
                        for (int i = 1; i <= c1r2.Range.Paragraphs.Count; i++)
                        {
                            Paragraph p = c1r2.Range.Paragraphs[i];
                            string pText = (p.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                            string pUpper = ConvertToUnsigned(pText).ToUpperInvariant();

                            p.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                            p.Format.FirstLineIndent = 0f;
                            p.Format.LeftIndent = 0f;
                            p.Format.RightIndent = 0f;
                            p.Format.SpaceBefore = 0f;
                            p.Format.SpaceAfter = 0f;
                            p.Range.Font.Name = "Times New Roman";

                            if (i == dateParaIdx || IsHeaderDateText(pUpper))
                            {
                                // A date containing lowercase "ngày" is kept as typed; "NGÀY 5
                                // THÁNG 3 NĂM 2024" has no place and is rewritten as "..., ngày 05
                                // tháng 3 năm 2024".
                                if (!pText.Contains("ngày"))
                                    p.Range.Text = NormalizeDocDate(pText);
                                p.Range.Font.Size = profile != null
                                    ? profile.GetComponentStyle(SemanticRole.DocumentDate).SizePt
                                    : 14f;
                                p.Range.Font.Bold = 0;
                                p.Range.Font.Italic = -1;
                                p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                            }
                            else if (i == 1 || ContainsOrganizationTitle(pUpper))
                            {
                                string targetTitle = RulePackTraits.GetOrganizationHeaderText(rulePack);
                                if (pText != targetTitle)
                                    p.Range.Text = targetTitle;
                                p.Range.Font.Size = profile != null
                                    ? profile.GetComponentStyle(SemanticRole.PartyHeader).SizePt
                                    : 15f;
                                p.Range.Font.Bold = -1;
                                p.Range.Font.Italic = 0;
                                p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                            }
                            else if (pText.Length == 0)
                            {
                                p.Range.Font.Size = 6f;
                                p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                            }
                        }
                    }
                }
                else
                {
                    // With a second row the date lives there; otherwise a found date stays as the third line.
                    bool hasDateRow = tbl.Rows.Count >= 2;
                    string dateTextFound = "";
                    if (!hasDateRow && dateParaIdx > 0 && dateParaIdx <= c1r2.Range.Paragraphs.Count)
                    {
                        string rawD = (c1r2.Range.Paragraphs[dateParaIdx].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        if (!string.IsNullOrEmpty(rawD))
                        {
                            dateTextFound = NormalizeDocDate(rawD);
                        }
                    }

                    // The right cell is rewritten with the exact national title and motto, plus
                    // the normalized date as a third line only when there is no second row; any
                    // other text in the cell is dropped.
                    if (!string.IsNullOrEmpty(dateTextFound))
                    {
                        c1r2.Range.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r\nĐộc lập - Tự do - Hạnh phúc\r\n" + dateTextFound;
                    }
                    else
                    {
                        c1r2.Range.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r\nĐộc lập - Tự do - Hạnh phúc";
                    }

                    if (c1r2.Range.Paragraphs.Count >= 1)
                    {
                        Paragraph p1 = c1r2.Range.Paragraphs[1];
                        p1.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        p1.Format.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                        p1.Format.FirstLineIndent = 0f;
                        p1.Format.LeftIndent = 0f;
                        p1.Format.RightIndent = 0f;
                        p1.Format.SpaceBefore = 0f;
                        p1.Format.SpaceAfter = 0f;
                        p1.Range.Font.Name = "Times New Roman";
                        // Title size: the profile's value, else 13 pt for TT68_2023_BQP and 12 pt
                        // otherwise.
                        p1.Range.Font.Size = profile != null
                            ? profile.GetComponentStyle(SemanticRole.NationalHeader).SizePt
                            : (rulePack == RulePackType.TT68_2023_BQP ? 13f : 12f);
                        p1.Range.Font.Bold = -1;
                        p1.Range.Font.Italic = 0;
                        p1.Range.Font.Underline = WdUnderline.wdUnderlineNone;

                        // Condense the national title slightly when the right column is narrow
                        if (col2WidthCalc < UnitConverter.MmToPt(105f))
                        {
                            // Scaling is a percentage of character width; 97 narrows the title
                            // slightly in a right column under 105 mm.
                            try { p1.Range.Font.Scaling = 97; } catch { }
                        }
                        else
                        {
                            try { p1.Range.Font.Scaling = 100; } catch { }
                        }

                        try { p1.Range.ParagraphFormat.Borders.Enable = 0; } catch { }
                        try { p1.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                        // NoProofing (-1) keeps spelling marks off the title line.
                        try { p1.Range.NoProofing = -1; } catch { }
                    }
                    if (c1r2.Range.Paragraphs.Count >= 2)
                    {
                        Paragraph p2 = c1r2.Range.Paragraphs[2];
                        p2.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        p2.Format.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                        p2.Format.FirstLineIndent = 0f;
                        p2.Format.LeftIndent = 0f;
                        p2.Format.RightIndent = 0f;
                        p2.Format.SpaceBefore = 0f;
                        p2.Format.SpaceAfter = 0f;
                        p2.Range.Font.Name = "Times New Roman";
                        p2.Range.Font.Size = profile != null
                            ? profile.GetComponentStyle(SemanticRole.Motto).SizePt
                            : 13f;
                        p2.Range.Font.Bold = -1;
                        p2.Range.Font.Italic = 0;
                        p2.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                        try { p2.Range.ParagraphFormat.Borders.Enable = 0; } catch { }
                        try { p2.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                        try { p2.Range.NoProofing = -1; } catch { }
                    }
                    // The third line is styled as the date only when there is no date row,
                    // matching the text written above.
                    if (!hasDateRow && c1r2.Range.Paragraphs.Count >= 3)
                    {
                        Paragraph p3 = c1r2.Range.Paragraphs[3];
                        p3.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        p3.Format.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                        p3.Format.FirstLineIndent = 0f;
                        p3.Format.LeftIndent = 0f;
                        p3.Format.RightIndent = 0f;
                        p3.Format.SpaceBefore = 0f;
                        p3.Format.SpaceAfter = 0f;
                        p3.Range.Font.Name = "Times New Roman";
                        p3.Range.Font.Size = profile != null
                            ? profile.GetComponentStyle(SemanticRole.DocumentDate).SizePt
                            : (rulePack == RulePackType.TT68_2023_BQP ? 13f : 14f);
                        p3.Range.Font.Bold = 0;
                        p3.Range.Font.Italic = -1;
                        p3.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                        try { p3.Range.ParagraphFormat.Borders.Enable = 0; } catch { }
                        try { p3.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                        try { p3.Range.NoProofing = -1; } catch { }
                    }
                }

                if (tbl.Rows.Count >= 2)
                {
                    // Row 2, left cell: recipient lines and agency names are dropped, number and
                    // subject lines are sorted out, and other leftover text fills the number first
                    // and then the subject.
                    Cell c2r1 = tbl.Cell(2, 1);
                    c2r1.Borders.Enable = 0;
                    WdBorderType[] c2r1Bs = new WdBorderType[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight };
                    foreach (var b in c2r1Bs) { try { c2r1.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { } }

                    c2r1.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                    c2r1.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                    c2r1.Range.ParagraphFormat.SpaceBefore = 0f;
                    c2r1.Range.ParagraphFormat.SpaceAfter = 0f;
                    c2r1.Range.ParagraphFormat.FirstLineIndent = 0f;
                    c2r1.Range.ParagraphFormat.LeftIndent = 0f;
                    c2r1.Range.ParagraphFormat.RightIndent = 0f;
                    c2r1.Range.Font.Name = "Times New Roman";

                    string cleanedDocRaw = "";
                    string mergedSubject = "";
                    for (int k = 1; k <= c2r1.Range.Paragraphs.Count; k++)
                    {
                        string text = (c2r1.Range.Paragraphs[k].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        if (string.IsNullOrEmpty(text)) continue;

                        string u = ConvertToUnsigned(text).ToUpperInvariant();
                        if (u.StartsWith("KINH GUI") || u.StartsWith("KINH TRINH") || RegexPatterns.DirectRecipient.IsMatch(text)) continue;

                        // A line counts as the number when IsDocNumberLine accepts it, a later
                        // such line replacing an earlier one, or, while no number was found, when
                        // it starts with "SO" or holds a slash and is not a subject. Example:
                        // "12/UBND-VP" with no prefix is taken and normalized to "Số: 12/UBND-VP".
                        if (IsDocNumberLine(text) || (string.IsNullOrEmpty(cleanedDocRaw) && (u.StartsWith("SO") || u.Contains("/")) && !u.StartsWith("V/V")))
                        {
                            cleanedDocRaw = text;
                        }
                        else if (RegexPatterns.DispatchSubject.IsMatch(text) || u.StartsWith("V/V ") || u.StartsWith("V/V:") || u.StartsWith("V/V.") || !string.IsNullOrEmpty(mergedSubject))
                        {
                            if (string.IsNullOrEmpty(mergedSubject))
                                mergedSubject = text;
                            else
                                mergedSubject = mergedSubject + " " + text;
                        }
                        else
                        {
                            bool isAgency = RegexPatterns.PartyAgency.IsMatch(text) || RegexPatterns.AdminAgency.IsMatch(text) ||
                                            RegexPatterns.MilitaryAgency.IsMatch(text) || RegexPatterns.YouthUnionAgency.IsMatch(text) ||
                                            u.StartsWith("BCH ") || u.StartsWith("CHI BO") ||
                                            u.StartsWith("DANG BO") || u.StartsWith("DANG UY") || u.StartsWith("CHI UY") || u.StartsWith("BAN ") ||
                                            u.StartsWith("SO ") || u.StartsWith("PHONG ") || u.StartsWith("UY BAN") || u.StartsWith("HOI DONG");

                            if (!isAgency)
                            {
                                if (string.IsNullOrEmpty(cleanedDocRaw))
                                    cleanedDocRaw = text;
                                else if (string.IsNullOrEmpty(mergedSubject))
                                    mergedSubject = text;
                            }
                        }
                    }

                    // A subject found in the agency cell is used only when row 2 has none.
                    if (!string.IsNullOrEmpty(agencySubject) && string.IsNullOrEmpty(mergedSubject))
                        mergedSubject = agencySubject;

                    // No number gives the pack's blank number line.
                    string finalDocText = !string.IsNullOrEmpty(cleanedDocRaw) ? NormalizeDocNumber(cleanedDocRaw, rulePack) : EmptyNumberPlaceholder(rulePack);

                    if (!string.IsNullOrEmpty(mergedSubject))
                    {
                        // Number and subject become separate paragraphs: the number styled from
                        // the profile's number role, else 14 pt in organization headers and 13 pt
                        // otherwise; subject paragraphs from the profile's subject role, else 12
                        // pt, italic in organization headers, with 2 pt before.
                        c2r1.Range.Text = finalDocText + "\r" + mergedSubject;
                        if (c2r1.Range.Paragraphs.Count >= 2)
                        {
                            ComponentStyle secondaryStyle = profile != null ? profile.GetComponentStyle(SemanticRole.DocumentNumber) : null;

                            Paragraph pP1 = c2r1.Range.Paragraphs[1];
                            pP1.Range.Font.Name = "Times New Roman";
                            pP1.Range.Font.Size = secondaryStyle != null ? secondaryStyle.SizePt : (usesOrganizationHeader ? 14f : 13f);
                            pP1.Range.Font.Bold = secondaryStyle != null ? (secondaryStyle.Bold ? -1 : 0) : 0;
                            pP1.Range.Font.Italic = secondaryStyle != null ? (secondaryStyle.Italic ? -1 : 0) : 0;
                            pP1.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                            pP1.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                            pP1.Format.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                            pP1.Format.SpaceBefore = 0f;
                            pP1.Format.SpaceAfter = 0f;

                            ComponentStyle subjectStyle = profile != null ? profile.GetComponentStyle(SemanticRole.DispatchSubject) : null;

                            for (int pIdx = 2; pIdx <= c2r1.Range.Paragraphs.Count; pIdx++)
                            {
                                Paragraph pP = c2r1.Range.Paragraphs[pIdx];
                                pP.Range.Font.Name = "Times New Roman";
                                pP.Range.Font.Size = subjectStyle != null ? subjectStyle.SizePt : 12f;
                                pP.Range.Font.Bold = subjectStyle != null ? (subjectStyle.Bold ? -1 : 0) : 0;
                                // Without a profile style the subject is italic in organization headers.
                                pP.Range.Font.Italic = subjectStyle != null ? (subjectStyle.Italic ? -1 : 0) : (usesOrganizationHeader ? -1 : 0);
                                pP.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                                pP.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                                pP.Format.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                                pP.Format.SpaceBefore = 2f;
                                pP.Format.SpaceAfter = 0f;
                            }
                        }
                    }
                    else
                    {
                        // Number only: the whole cell takes the number style.
                        ComponentStyle secondaryStyle = profile != null ? profile.GetComponentStyle(SemanticRole.DocumentNumber) : null;
                        c2r1.Range.Text = finalDocText;
                        c2r1.Range.Font.Name = "Times New Roman";
                        c2r1.Range.Font.Size = secondaryStyle != null ? secondaryStyle.SizePt : (usesOrganizationHeader ? 14f : 13f);
                        c2r1.Range.Font.Bold = secondaryStyle != null ? (secondaryStyle.Bold ? -1 : 0) : 0;
                        c2r1.Range.Font.Italic = secondaryStyle != null ? (secondaryStyle.Italic ? -1 : 0) : 0;
                        c2r1.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                    }
                    // Underline and paragraph borders are cleared on every paragraph of the cell
                    // after the rewrite.
                    foreach (Paragraph pP in c2r1.Range.Paragraphs)
                    {
                        pP.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                        pP.Range.ParagraphFormat.Borders.Enable = 0;
                        try { pP.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                    }

                    Cell c2r2 = tbl.Cell(2, 2);
                    c2r2.Borders.Enable = 0;
                    WdBorderType[] c2r2Bs = new WdBorderType[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight };
                    foreach (var b in c2r2Bs) { try { c2r2.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { } }

                    c2r2.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                    c2r2.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                    c2r2.Range.ParagraphFormat.SpaceBefore = 0f;
                    c2r2.Range.ParagraphFormat.SpaceAfter = 0f;
                    c2r2.Range.ParagraphFormat.FirstLineIndent = 0f;
                    c2r2.Range.ParagraphFormat.LeftIndent = 0f;
                    c2r2.Range.ParagraphFormat.RightIndent = 0f;
                    c2r2.Range.Font.Name = "Times New Roman";

                    // The TT68 pack uses a 13 pt date when there is no profile. All others use
                    // 14 pt.
                    float dateSize = profile != null
                        ? profile.GetComponentStyle(SemanticRole.DocumentDate).SizePt
                        : (rulePack == RulePackType.TT68_2023_BQP ? 13f : 14f);
                    c2r2.Range.Font.Size = dateSize;
                    c2r2.Range.Font.Bold = 0;
                    c2r2.Range.Font.Italic = -1;
                    c2r2.Range.Font.Underline = WdUnderline.wdUnderlineNone;

                    string rawT2 = (c2r2.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    // A non-empty date is normalized; an empty cell stays empty and gets no blank
                    // form here. Font settings are applied again after the text is replaced.
                    if (!string.IsNullOrEmpty(rawT2))
                    {
                        c2r2.Range.Text = NormalizeDocDate(rawT2);
                        c2r2.Range.Font.Size = dateSize;
                        c2r2.Range.Font.Bold = 0;
                        c2r2.Range.Font.Italic = -1;
                        c2r2.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                    }
                    foreach (Paragraph pP in c2r2.Range.Paragraphs)
                    {
                        pP.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                        pP.Range.ParagraphFormat.Borders.Enable = 0;
                        try { pP.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                    }
                }

                // Widen the columns to the measured line widths where needed
                ApplyAgencyAllCaps(tbl);
                // The measured widths may move the column split, and the final widths reach the
                // header line drawing next. Any error in this whole pass is swallowed, so a partly
                // formatted table can remain.
                FitColumnsToContent(tbl, printW, ref col1WidthCalc, ref col2WidthCalc);

                // Header shape lines go last so that no earlier pass moves them.
                UnderlineFormatter.EnsureHeaderShapeLines(tbl, rulePack, col1WidthCalc, col2WidthCalc);
            }
            catch { }
        }

        /// <summary>
        /// Replaces the existing header table or the raw header lines with a freshly filled 2x2 header table,
        /// inserting default placeholders where data is missing.
        /// </summary>
        public static Table RebuildHeaderCleanly(Document doc, HeaderData data, RulePackType rulePack, Table existingTable = null, ProfileModel profile = null)
        {
            // A null document returns null; missing data is extracted from the document and the
            // existing table first.
            if (doc == null) return null;
            if (data == null) data = ComponentDataExtractor.ExtractHeaderData(doc, existingTable, rulePack);

            int insertionPos = 0;

            if (existingTable != null)
            {
                // A table with visuals or body lines is not replaced; it is formatted in place and
                // returned.
                if (HasVisualContent(doc, existingTable.Range) || HeaderContainsBodyContent(existingTable))
                {
                    FormatExistingHeaderTable(existingTable, rulePack, profile);
                    return existingTable;
                }
                try
                {
                    // The old table's start becomes the insertion point; it stays 0 if the table
                    // cannot be read.
                    insertionPos = existingTable.Range.Start;
                    existingTable.Delete();
                }
                catch { }

                // Remove leftover paragraphs that repeat the extracted date or document number.
                try
                {
                    // After the old table is gone, the first eight paragraphs are checked for
                    // loose copies of the number or date, stopping at the document title or the
                    // start of the body. Once a date or number was extracted, every date-like or
                    // number-like line there counts as a copy and is deleted.
                    for (int scan = System.Math.Min(doc.Paragraphs.Count, 8), pIdx = 1; pIdx <= scan; pIdx++)
                    {
                        if (pIdx > doc.Paragraphs.Count) break;
                        Paragraph para = doc.Paragraphs[pIdx];
                        if (para.Range.Tables.Count > 0) continue;
                        
                        string raw = (para.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                        if (string.IsNullOrEmpty(raw)) continue;
                        
                        if (IsDocumentTitle(raw) || IsHeaderBodyBoundary(raw)) break;
                        
                        string u = ConvertToUnsigned(raw).ToUpperInvariant();
                        // A date copy counts only when a real date was extracted, not the blank
                        // form; a number copy counts when any number was extracted.
                        bool isDuplicateDate = !string.IsNullOrEmpty(data.DateText) && data.DateText != NormalizeDocDate(null) && (raw == data.DateText.Trim() || IsHeaderDateText(u));
                        bool isDuplicateNum = !string.IsNullOrEmpty(data.DocNumber) && (raw == data.DocNumber.Trim() || IsDocNumberLine(raw));
                        
                        if (isDuplicateDate || isDuplicateNum)
                        {
                            para.Range.Delete();
                            // After a deletion the index and the limit both step back, so the
                            // paragraph that moved up is checked and the scan still ends at the
                            // same original line.
                            pIdx--; scan--;
                        }
                    }
                }
                catch { }
            }
            else
            {
                // Find the raw header lines at the top of the document; tables extend the scan up to 80 paragraphs.
                int deleteLimit = System.Math.Min(doc.Paragraphs.Count, 12);
                int maxLimit = System.Math.Min(doc.Paragraphs.Count, 80);
                int endIdx = 0;
                List<int> consumedParaIndices = new List<int>();
                for (int i = 1; i <= deleteLimit; i++)
                {
                    Paragraph p = doc.Paragraphs[i];
                    if (p.Range.Tables.Count > 0) { if (deleteLimit < maxLimit) deleteLimit++; continue; }
                    string raw = (p.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                    if (raw.Length == 0) continue;
                    
                    string u = ConvertToUnsigned(raw).ToUpperInvariant();
                    
                    if (IsDocumentTitle(raw) || IsHeaderBodyBoundary(raw)) break;

                    // Header hallmarks: the national title, a party or youth union name, the
                    // motto, a number line, a date line or an asterisk line.
                    bool isHeaderHallmark = u.Contains("CONG HOA XA HOI") || ContainsOrganizationTitle(u) ||
                                            u.Contains("DOC LAP - TU DO") ||
                                            IsDocNumberLine(raw) ||
                                            IsHeaderDateText(u) ||
                                            IsAsteriskLine(raw);

                    // Two-column or agency-like lines count as header lines only while fewer than
                    // five lines have been taken.
                    bool looksLikeAgencyText = consumedParaIndices.Count < 5 &&
                                               (TrySplitRawHeaderLine(raw, out _, out _) ||
                                                RegexPatterns.AdminAgency.IsMatch(raw) ||
                                                RegexPatterns.PartyAgency.IsMatch(raw) ||
                                                RegexPatterns.YouthUnionAgency.IsMatch(raw));

                    // Separator lines are taken only after some header line.
                    bool isTrailingSeparator = endIdx > 0 && IsSeparatorLine(raw);

                    if (isHeaderHallmark || looksLikeAgencyText || isTrailingSeparator)
                    {
                        endIdx = i;
                        consumedParaIndices.Add(i);
                    }
                }
                // If any chosen paragraph has visual content, null is returned before anything is
                // deleted.
                if (consumedParaIndices.Count > 0)
                {
                    foreach (int idx in consumedParaIndices)
                    {
                        if (HasVisualContent(doc, doc.Paragraphs[idx].Range))
                            return null; // defer: conversion deletes paragraphs, visuals must survive
                    }
                    try
                    {
                        // insertionPos stays 0 when no header lines were found, so the new table
                        // goes at the start of the document.
                        insertionPos = DeleteConsumedHeaderParagraphs(doc, consumedParaIndices);
                    }
                    catch { }
                }
            }

            // Insert a standard official 2x2 table in place of the raw header
            int positionAfter = EnsureNotAdjacentToTable(doc, insertionPos);

            // The table goes in after EnsureNotAdjacentToTable has moved the point away from
            // neighbouring tables.
            Range tableRange = doc.Range(positionAfter, positionAfter);
            Table newTbl = doc.Tables.Add(tableRange, 2, 2);

            newTbl.Borders.Enable = 0;

            // Fill all 4 cells with extracted or default placeholders
            bool isNationalHeader = RulePackTraits.UsesOrganizationHeader(rulePack);

            string leftText2 = "";
            // Left column text: superior and issuing agency on separate lines, whichever one
            // exists alone, or the pack's default agency lines; the pack separator or a solid
            // separator follows.
            if (!string.IsNullOrEmpty(data.SuperiorAgency) && !string.IsNullOrEmpty(data.IssuingAgency))
                leftText2 = data.SuperiorAgency + "\r\n" + data.IssuingAgency;
            else if (!string.IsNullOrEmpty(data.IssuingAgency))
                leftText2 = data.IssuingAgency;
            else if (!string.IsNullOrEmpty(data.SuperiorAgency))
                leftText2 = data.SuperiorAgency;
            else
                leftText2 = RulePackTraits.IsYouthUnion(rulePack) 
                    ? "TỈNH ĐOÀN...\r\nBCH ĐOÀN..."
                    : (isNationalHeader ? "TỈNH ỦY AN LẠC\r\nĐẢNG ỦY KHỐI CƠ QUAN" : "ỦY BAN NHÂN DÂN\r\nTỈNH AN LẠC");

            if (isNationalHeader)
                leftText2 += "\r\n" + RulePackTraits.GetAgencySeparator(rulePack);
            else
                leftText2 += "\r\n" + UnderlineFormatter.CreateSolidSeparator(7);

            newTbl.Cell(1, 1).Range.Text = leftText2;

            // The number is normalized or replaced by the blank number; a subject follows it on
            // the next line.
            string docNum2 = !string.IsNullOrEmpty(data.DocNumber) ? NormalizeDocNumber(data.DocNumber, rulePack) : EmptyNumberPlaceholder(rulePack);
            if (!string.IsNullOrEmpty(data.DispatchSubject))
                docNum2 += "\r\n" + data.DispatchSubject;

            newTbl.Cell(2, 1).Range.Text = docNum2;

            // isNationalHeader is true for packs using the organization header, which then fills
            // the top-right cell in place of the national title and motto.
            if (isNationalHeader)
                newTbl.Cell(1, 2).Range.Text = RulePackTraits.GetOrganizationHeaderText(rulePack);
            else
                newTbl.Cell(1, 2).Range.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r\nĐộc lập - Tự do - Hạnh phúc";

            // A missing date gets a dotted blank form; the later normalization of the date cell
            // leaves it unchanged, since "..." is kept for the place, day and month.
            newTbl.Cell(2, 2).Range.Text = !string.IsNullOrEmpty(data.DateText) ? NormalizeDocDate(data.DateText) : "..., ngày ... tháng ... năm 20...";

            // Reset and full formatting run on the new table as on any existing one.
            ResetInheritedFormatting(newTbl);
            FormatExistingHeaderTable(newTbl, rulePack, profile);

            // Keep an empty paragraph after the header table when it ends the document,
            // so that Word never joins it with a following table.
            try
            {
                Range afterTable = newTbl.Range;
                afterTable.Collapse(WdCollapseDirection.wdCollapseEnd);
                // An empty paragraph is added after the table when the table ends within two
                // characters of the end of the document.
                if (doc.Paragraphs.Count == 0 || afterTable.End >= doc.Content.End - 2)
                    afterTable.InsertParagraphAfter();
            }
            catch { }

            return newTbl;
        }

        /// <summary>
        /// Automatically adds a perfectly formatted modern tabular header when one is completely absent in the source document.
        /// </summary>
        public static void AutoInsertMissingHeader(Document doc, RulePackType rulePack, ProfileModel profile = null)
        {
            if (doc == null) return;
            // Passing no data and no table makes RebuildHeaderCleanly extract what it can and scan
            // raw lines; with no header lines found, the placeholder header is inserted at the
            // document start. A null result, returned when visual content blocks the change, is
            // ignored.
            RebuildHeaderCleanly(doc, null, rulePack, null, profile);
        }
    }
}
