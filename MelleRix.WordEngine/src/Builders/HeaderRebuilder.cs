/*
 * Turns the top block of a Vietnamese state or party document in Word into a borderless
 * two-column, two-row table. The top left holds the agency lines with a separator or star, and the
 * top right holds the national motto or party name. The bottom left holds the document number and
 * the bottom right the place-and-date line. Keyword tests built on ConvertToUnsigned sort lines
 * into titles, number lines, separators, dates and agency fragments, whatever their diacritics.
 * RebuildHeaderCleanly and ConvertRawHeaderToTable remove the old header, insert the table and
 * fill it, then hand it to FormatExistingHeaderTable, which strips borders, splits or cleans rows,
 * sizes columns from the page and sets fonts cell by cell. The RulePackType passed through every
 * step picks the party layout (PersonalDoc) or the state layout, with HDND changing only some font
 * sizes, and all edits go straight into the open Word Document, whose collections are 1-based.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Common;
using MelleRix.WordEngine.Formatters;
using MelleRix.WordEngine;

namespace MelleRix.WordEngine.Builders
{
    /// <summary>
    /// Xây dựng Header (Quốc hiệu & Tiền số) bằng Table không viền.
    /// </summary>
    public static class HeaderRebuilder
    {
        #region Utility & Recognition Logic
        /// <summary>
        /// Strips Vietnamese diacritics so every keyword test in this class can compare plain
        /// letters. FormD splits each accented letter into a base letter plus combining marks, and
        /// the regex deletes the marks. đ and Đ have no decomposition, so they are swapped by hand.
        /// Example: "Quyết định" becomes "Quyet dinh". Case is kept, so callers upper-case
        /// afterwards, and null or empty input gives "". With precomposed input each letter maps to
        /// one character, so an index found in the stripped copy also points into the original;
        /// NormalizeDocNumber and NormalizeDocDate rely on this.
        /// </summary>
        private static string ConvertToUnsigned(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string formD = text.Normalize(NormalizationForm.FormD);
            string pattern = @"\p{IsCombiningDiacriticalMarks}+";
            string result = System.Text.RegularExpressions.Regex.Replace(formD, pattern, string.Empty);
            string regined = result.Replace('đ', 'd').Replace('Đ', 'D');
            return regined;
        }

        /// <summary>
        /// Decides whether a line is the document-type title (decision, resolution, report, plan,
        /// application and so on), which marks the end of the header in every scanning loop. The
        /// text is stripped, trimmed and upper-cased, then matched against a fixed list of type
        /// names. Each name is accepted alone or followed by a space, and many also followed by a
        /// colon. Example: "Quyết định số 12" becomes "QUYET DINH SO 12" and matches on "QUYET DINH
        /// ". Input that is already stripped gives the same answer, because stripping twice changes
        /// nothing.
        /// </summary>
        public static bool IsDocumentTitle(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string unsignedText = ConvertToUnsigned(text).Trim().ToUpperInvariant();
            
            // The required space or colon after each name keeps longer words from matching. Any
            // line whose first word is the bare DON followed by a space counts as a title,
            // whatever follows.
            return unsignedText == "QUYET DINH" || unsignedText.StartsWith("QUYET DINH ") || unsignedText.StartsWith("QUYET DINH:") ||
                   unsignedText == "NGHI QUYET" || unsignedText.StartsWith("NGHI QUYET ") || unsignedText.StartsWith("NGHI QUYET:") ||
                   unsignedText == "TO TRINH" || unsignedText.StartsWith("TO TRINH ") || unsignedText.StartsWith("TO TRINH:") ||
                   unsignedText == "KE HOACH" || unsignedText.StartsWith("KE HOACH ") || unsignedText.StartsWith("KE HOACH:") ||
                   unsignedText == "BAO CAO" || unsignedText.StartsWith("BAO CAO ") || unsignedText.StartsWith("BAO CAO:") ||
                   unsignedText == "THONG BAO" || unsignedText.StartsWith("THONG BAO ") || unsignedText.StartsWith("THONG BAO:") ||
                   unsignedText == "CHI THI" || unsignedText.StartsWith("CHI THI ") || unsignedText.StartsWith("CHI THI:") ||
                   unsignedText == "QUY DINH" || unsignedText.StartsWith("QUY DINH ") || unsignedText.StartsWith("QUY DINH:") ||
                   unsignedText == "HUONG DAN" || unsignedText.StartsWith("HUONG DAN ") || unsignedText.StartsWith("HUONG DAN:") ||
                   unsignedText == "CONG DIEN" || unsignedText.StartsWith("CONG DIEN ") ||
                   unsignedText == "GIAY MOI" || unsignedText.StartsWith("GIAY MOI ") ||
                   unsignedText == "BIEN BAN" || unsignedText.StartsWith("BIEN BAN ") ||
                   unsignedText == "GIAY GIOI THIEU" || unsignedText.StartsWith("GIAY GIOI THIEU ") ||
                   unsignedText == "GIAY DI DUONG" || unsignedText.StartsWith("GIAY DI DUONG ") ||
                   unsignedText == "GIAY XAC NHAN" || unsignedText.StartsWith("GIAY XAC NHAN ") ||
                   unsignedText == "GIAY NGHIEP PHAP" || unsignedText.StartsWith("GIAY NGHI PHEP") ||
                   unsignedText == "DON" || unsignedText.StartsWith("DON ") || unsignedText.StartsWith("DON:") ||
                   unsignedText == "BAN DANG KY" || unsignedText.StartsWith("BAN DANG KY ") || unsignedText.StartsWith("BAN DANG KY:") ||
                   unsignedText == "BAN CAM KET" || unsignedText.StartsWith("BAN CAM KET ") || unsignedText.StartsWith("BAN CAM KET:") ||
                   unsignedText == "BAN KIEM DIEM" || unsignedText.StartsWith("BAN KIEM DIEM ") || unsignedText.StartsWith("BAN KIEM DIEM:") ||
                   unsignedText == "BAN TU KIEM DIEM" || unsignedText.StartsWith("BAN TU KIEM DIEM ") || unsignedText.StartsWith("BAN TU KIEM DIEM:") ||
                   unsignedText == "BAN TU NHAN XET" || unsignedText.StartsWith("BAN TU NHAN XET ") ||
                   unsignedText == "BAN TUONG TRINH" || unsignedText.StartsWith("BAN TUONG TRINH ") ||
                   unsignedText == "BAN GHI NHO" || unsignedText.StartsWith("BAN GHI NHO ") ||
                   unsignedText == "BAN THOA THUAN" || unsignedText.StartsWith("BAN THOA THUAN ") ||
                   unsignedText == "BAN KHAI" || unsignedText.StartsWith("BAN KHAI ") ||
                   unsignedText == "CHUONG TRINH" || unsignedText.StartsWith("CHUONG TRINH ") || unsignedText.StartsWith("CHUONG TRINH:") ||
                   unsignedText == "DE AN" || unsignedText.StartsWith("DE AN ") || unsignedText.StartsWith("DE AN:") ||
                   unsignedText == "DU AN" || unsignedText.StartsWith("DU AN ") || unsignedText.StartsWith("DU AN:") ||
                   unsignedText == "PHUONG AN" || unsignedText.StartsWith("PHUONG AN ") || unsignedText.StartsWith("PHUONG AN:") ||
                   unsignedText == "QUY CHE" || unsignedText.StartsWith("QUY CHE ") || unsignedText.StartsWith("QUY CHE:") ||
                   unsignedText == "THONG CAO" || unsignedText.StartsWith("THONG CAO ") ||
                   unsignedText == "PHIEU DANH GIA" || unsignedText.StartsWith("PHIEU DANH GIA ") ||
                   unsignedText == "PHIEU TRINH" || unsignedText.StartsWith("PHIEU TRINH ") ||
                   unsignedText == "PHIEU XIN Y KIEN" || unsignedText.StartsWith("PHIEU XIN Y KIEN ") ||
                   unsignedText.StartsWith("GIAY UY QUYEN");
        }

        /// <summary>
        /// Recognises the document number line ("Số: ...") in a cell or paragraph. The department
        /// word Sở and the number word Số both strip to SO, so lines starting with agency words are
        /// rejected first, on the lower-cased accented text. Only after that are the accented and
        /// stripped "Số" prefixes accepted. Null or empty input gives false.
        /// </summary>
        public static bool IsDocNumberLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string raw = text.Trim();
            string lower = raw.ToLowerInvariant();

            // This rejection must come before any SO test. Example: "Sở Y tế" would otherwise
            // strip to "SO Y TE" and reach the checks below.
            if (lower.StartsWith("sở ") || lower.StartsWith("sở:") || lower.StartsWith("sở-") || lower.StartsWith("sở -") ||
                lower.StartsWith("văn phòng") || lower.StartsWith("chi nhánh") || lower.StartsWith("ban ") || lower.StartsWith("ủy ban"))
            {
                return false;
            }

            // Accented or plain "so" followed by a colon or a dot is accepted directly on the
            // lower-cased text.
            if (lower.StartsWith("số:") || lower.StartsWith("số :") || lower.StartsWith("số.") || lower.StartsWith("so:") || lower.StartsWith("so :"))
            {
                return true;
            }

            // The stripped upper-case copy catches spellings the lower-case test misses, such as a
            // different accent on the o.
            string unsigned = ConvertToUnsigned(raw).ToUpperInvariant();
            if (unsigned.StartsWith("SO:") || unsigned.StartsWith("SO: ") || unsigned.StartsWith("SO. ") || unsigned.StartsWith("SO :"))
            {
                return true;
            }
            // Without a colon, "SO " alone is not enough: a slash or hyphen must follow, either
            // straight after the spaces or after one run of digits or letters. Example: "Số
            // 12/QĐ-UBND" strips to "SO 12/QD-UBND" and the regex matches SO, spaces, "12", "/",
            // giving true. "Số lượng" strips to "SO LUONG", with no slash or hyphen after the
            // word, and gives false.
            if (unsigned.StartsWith("SO "))
            {
                return unsigned.StartsWith("SO /") || unsigned.StartsWith("SO -") || System.Text.RegularExpressions.Regex.IsMatch(unsigned, @"^SO\s+(\d+|[A-Z]+)?[\/\-]");
            }
            return false;
        }

        /// <summary>
        /// Tells whether a line is only a drawn rule, such as the short line under an agency name.
        /// Carriage returns, line feeds and Word's end-of-cell mark \a are removed first, because
        /// text read from cells and paragraphs carries them. Then every dash-like, underscore,
        /// equals, star, tilde and space character is removed, and an empty remainder means a
        /// separator. Example: "-----" and "* * *" give true, while "--a--" gives false.
        /// </summary>
        public static bool IsSeparatorLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string temp = text.Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
            // Because of this length rule, a lone "*" (the party-header star) is never a
            // separator, and callers test for it separately.
            if (temp.Length < 2) return false; // Short lines are not separators

            string checkStr = temp.Replace("-", "")
                                   .Replace("_", "")
                                   .Replace("=", "")
                                   .Replace("*", "")
                                   .Replace("—", "") // Em dash
                                   .Replace("–", "") // En dash
                                   .Replace("―", "") // Horizontal bar
                                   .Replace("─", "") // Light horizontal
                                   .Replace("~", "") // Tilde
                                   .Replace(" ", "");
            // Blank or whitespace-only input already returned false above, so an empty remainder
            // here always comes from a line of at least two rule characters.
            return checkStr.Length == 0;
        }

        /// <summary>
        /// Decides whether two consecutive agency lines are one name wrapped over two lines, rather
        /// than a superior agency above an issuing one. Both lines are stripped, trimmed and
        /// upper-cased. It returns true when B starts with a connector, when B starts with a
        /// locality or unit word, or when A is a bare generic agency name without its own locality.
        /// Example: "ỦY BAN NHÂN DÂN" / "TỈNH A" gives true because B starts with "TINH ". "UBND
        /// TỈNH A" / "SỞ Y TẾ" gives false: B has no locality word and A is not a bare generic
        /// name.
        /// </summary>
        public static bool IsSingleAgencySplitInTwo(string lineA, string lineB)
        {
            if (string.IsNullOrWhiteSpace(lineA) || string.IsNullOrWhiteSpace(lineB)) return false;

            string unsignedA = ConvertToUnsigned(lineA).Trim().ToUpperInvariant();
            string unsignedB = ConvertToUnsigned(lineB).Trim().ToUpperInvariant();

            // If line B starts with a connector (Va, &, -, —), it's clearly a continued agency name!
            if (unsignedB.StartsWith("VA ") || unsignedB.StartsWith("& ") || unsignedB.StartsWith("- ") || unsignedB.StartsWith("— "))
            {
                return true;
            }

            // Check if line B clearly contains locality components or is highly specific location description
            bool containsStrongLocality = unsignedB.StartsWith("XA ") || unsignedB.StartsWith("XA.") || unsignedB.StartsWith("XA:") ||
                                          unsignedB.StartsWith("PHUONG ") || unsignedB.StartsWith("PHUONG.") ||
                                          unsignedB.StartsWith("THI TRAN ") || unsignedB.StartsWith("TT ") || unsignedB.StartsWith("TT.") ||
                                          unsignedB.StartsWith("HUYEN ") || unsignedB.StartsWith("QUAN ") ||
                                          unsignedB.StartsWith("THI XA ") || unsignedB.StartsWith("TX ") || unsignedB.StartsWith("TX.") ||
                                          unsignedB.StartsWith("TINH ") || unsignedB.StartsWith("THANH PHO ") || unsignedB.StartsWith("TP ") || unsignedB.StartsWith("TP.") ||
                                          unsignedB.StartsWith("KHU VUC ") || unsignedB.StartsWith("CO SO ") || unsignedB.StartsWith("DOANH NGHIEP ") ||
                                          unsignedB.StartsWith("CONG TY ") || unsignedB.StartsWith("CHI NHANH ") ||
                                          unsignedB.StartsWith("...") || unsignedB.StartsWith("......") || unsignedB.Contains(".....");

            // Line A is a generic agency name that needs a locality to be complete
            bool isAmbiguousFragmentA = unsignedA == "BAN CHI HUY QUAN SU" || unsignedA == "BAN CHQS" || unsignedA == "BCH QUAN SU" || unsignedA == "BCHQS" || unsignedA == "BO CHI HUY QUAN SU" || unsignedA == "BO CHQS" ||
                                        unsignedA == "UY BAN NHAN DAN" || unsignedA == "UBND" || unsignedA == "HOI DONG NHAN DAN" || unsignedA == "HDND" ||
                                        unsignedA == "BO CHI HUY BIEN PHONG" || unsignedA == "BCH BDBP" || unsignedA == "BDBP" ||
                                        unsignedA == "CONG AN" || unsignedA == "DANG UY" || unsignedA == "CHI BO" || unsignedA == "CHI UY" ||
                                        unsignedA == "TRUONG" || unsignedA == "TRUONG TIEU HOC" || unsignedA == "TRUONG THCS" || unsignedA == "TRUONG THPT" || unsignedA == "TRUONG MAM NON" || unsignedA == "TRUONG DAI HOC" || unsignedA == "TRUONG CAO DANG" || unsignedA == "TRUONG TRUNG CAP" || unsignedA == "HOC VIEN" ||
                                        unsignedA == "TRAM Y TE" || unsignedA == "TRUNG TAM Y TE" || unsignedA == "BENH VIEN" ||
                                        unsignedA == "PHONG GIAO DUC VA DAO TAO" || unsignedA == "PHONG GD&DT" ||
                                        unsignedA == "PHONG TAI NGUYEN VA MOI TRUONG" || unsignedA == "PHONG TN&MT" ||
                                        unsignedA == "PHONG TAI CHINH - KE HOACH" || unsignedA == "PHONG TC-KH" ||
                                        unsignedA == "PHONG NOI VU" || unsignedA == "PHONG LAO DONG - THUONG BINH VA XA HOI" || unsignedA == "PHONG Y TE" || unsignedA == "PHONG TU PHAP" || unsignedA == "PHONG KINH TE" || unsignedA == "PHONG VAN HOA VA THONG TIN" ||
                                        unsignedA.StartsWith("BAN CHI HUY") || unsignedA.StartsWith("UY BAN") || unsignedA.StartsWith("HOI DONG");

            // A locality at the start of B decides the case before A is looked at.
            if (containsStrongLocality) return true;

            // If Line A is a generic agency name without its own locality, line B completes it
            if (isAmbiguousFragmentA)
            {
                // A generic A merges with B only when A carries no locality of its own.
                // ContainsLocality searches plain substrings, so a word inside the name also
                // counts; for example QUAN in "BAN CHI HUY QUAN SU". Such an A is treated as
                // already located and merges only through the tests on B.
                if (!ContainsLocality(unsignedA)) return true;
            }

            // Otherwise the two lines are separate agencies.
            return false;
        }

        /// <summary>
        /// Searches an already stripped, upper-cased string for any locality word, or a "..."
        /// blank, anywhere in it by plain substring. Null or empty input gives false.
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
        /// Xác định vị trí các đoạn chứa tên cơ quan ký ban hành.
        /// </summary>
        public static HashSet<int> IdentifyIssuingAgencyParaIndices(Cell c1, List<int> agencyIndices)
        {
            // Returns the 1-based paragraph indices in cell c1 that make up the issuing agency;
            // FormatExistingHeaderTable draws these bold and treats the other agency paragraphs as
            // the superior agency. agencyIndices must list the cell's non-empty agency paragraphs
            // from top to bottom. A null or empty list gives an empty set, and a single line is
            // always the issuing agency.
            HashSet<int> result = new HashSet<int>();
            if (agencyIndices == null || agencyIndices.Count == 0) return result;

            if (agencyIndices.Count == 1)
            {
                result.Add(agencyIndices[0]);
                return result;
            }

            List<string> texts = new List<string>();
            for (int j = 0; j < agencyIndices.Count; j++)
            {
                // Paragraph text ends with \r, and with \a at the end of the cell, so both are
                // removed before comparing. Each text is kept at the same position as its index.
                string txt = c1.Range.Paragraphs[agencyIndices[j]].Range.Text ?? "";
                texts.Add(txt.Replace("\r", "").Replace("\a", "").Trim());
            }

            // With two lines, a wrapped single name makes both lines issuing. Otherwise the first
            // line is the superior agency and only the second is bold. Example: "UBND TỈNH A" /
            // "SỞ Y TẾ" gives only the second index.
            if (agencyIndices.Count == 2)
            {
                if (IsSingleAgencySplitInTwo(texts[0], texts[1]))
                {
                    result.Add(agencyIndices[0]);
                    result.Add(agencyIndices[1]);
                }
                else
                {
                    result.Add(agencyIndices[1]);
                }
                return result;
            }

            // agencyIndices.Count >= 3
            string lastA = texts[agencyIndices.Count - 2];
            // With three or more lines the bottom pair is tested first, since the issuing agency
            // sits at the bottom of the block.
            string lastB = texts[agencyIndices.Count - 1];

            // When the bottom two lines form one name, the loop climbs pair by pair and adds every
            // line that joins the line below it. It stops at the second line, so the top line
            // always stays the superior agency. It does not stop at the first pair that fails, so
            // a joining pair higher up is still added. Example: "UBND TỈNH A", "SỞ GIÁO DỤC", "VÀ
            // ĐÀO TẠO": the last pair joins on "VÀ", giving lines two and three, and the loop
            // starts at k = 0 so it does not run.
            if (IsSingleAgencySplitInTwo(lastA, lastB))
            {
                result.Add(agencyIndices[agencyIndices.Count - 2]);
                result.Add(agencyIndices[agencyIndices.Count - 1]);
                // Kiểm tra tiếp dòng trên đó
                for (int k = agencyIndices.Count - 3; k >= 1; k--)
                {
                    bool prevLineBelongsToMerged = IsSingleAgencySplitInTwo(texts[k], texts[k + 1]);
                    if (prevLineBelongsToMerged)
                    {
                        result.Add(agencyIndices[k]);
                    }
                }
            }
            else
            {
                // With exactly three lines where the top two form one name, that name is the
                // superior agency and only the third line is issuing.
                if (agencyIndices.Count == 3 && IsSingleAgencySplitInTwo(texts[0], texts[1]))
                {
                    // Ví dụ: Line 1: BAN CHỈ HUY QUÂN SỰ, Line 2: HUYỆN..., Line 3: LẠC LONG
                    result.Add(agencyIndices[2]);
                }
                else
                {
                    // Fallback: Tất cả từ dòng 2 trở đi
                    for (int k = 1; k < agencyIndices.Count; k++)
                    {
                        // In every other case, each line below the first is issuing and the first
                        // is the superior agency.
                        result.Add(agencyIndices[k]);
                    }
                }
            }

            return result;
        }
        #endregion
        #region Regex Normalization
        /// <summary>
        /// Rewrites a number line into the house form. State documents get "Số: number/code" and
        /// the party layout (PersonalDoc) gets "Số number-code", with a blank gap standing in for a
        /// missing number. The "Số" prefix is removed once, and double spaces are collapsed before
        /// the rest is split. Feeding the output back in gives the same string, which
        /// FormatExistingHeaderTable relies on when it normalises cells again. Null or blank input
        /// gives "".
        /// </summary>
        public static string NormalizeDocNumber(string rawNum, RulePackType rulePack)
        {
            string cleaned = (rawNum ?? "").Trim();
            bool isPersonal = (rulePack == RulePackType.PersonalDoc);
            if (string.IsNullOrEmpty(cleaned)) return "";
            string prefix = isPersonal ? "Số " : "Số: ";
            
            // 1. Strip the "Số" prefix once, then collapse double spaces
            string content = cleaned;
            // The prefix is detected on the stripped copy and cut from the original at the same
            // offset. The forms with a space, dot or spaced colon are tried before the bare "SO:"
            // and "SO ". Example: "Số: 12/QĐ" loses four characters and leaves "12/QĐ", while
            // "Số:12/QĐ" loses three. Text without a prefix, such as "12/QĐ", is kept whole.
            string contentUnsigned = ConvertToUnsigned(content).ToUpperInvariant();
            if (contentUnsigned.StartsWith("SO: ") || contentUnsigned.StartsWith("SO. ") || contentUnsigned.StartsWith("SO : ")){
                content = content.Substring(4).Trim();
            } else if (contentUnsigned.StartsWith("SO:") || contentUnsigned.StartsWith("SO ")) {
                content = content.Substring(3).Trim();
            }

            // Xóa bỏ khoảng trắng kép ở vế sau dấu hai chấm
            while (content.Contains("  ")) {
                content = content.Replace("  ", " ");
            }

            // 2. Normalize handling missing sections, hyphen spills and single-digit padding
            if (isPersonal)
            {
                // Personal Doc leaves a blank gap after "Số " when there is no number: "Số     -CNĐK/UB"
                string temp = content.TrimStart();
                
                // A number that starts with a slash or hyphen has no number part, and the party
                // form keeps a five-space gap for it. Example: "Số -BC/ĐU" becomes "Số
                // -BC/ĐU".
                if (temp.StartsWith("/") || temp.StartsWith("-"))
                {
                    string after = temp.TrimStart('/', '-', ' ').Trim();
                    // In the code part, the first hyphen becomes a slash when the part has no
                    // slash yet, so "BC-ĐU" turns into "BC/ĐU". An empty code becomes "...".
                    if (after.Contains("-") && !after.Contains("/")) {
                        int idx = after.IndexOf('-');
                        after = after.Substring(0, idx) + "/" + after.Substring(idx + 1);
                    }
                    if (string.IsNullOrEmpty(after)) after = "...";
                    return "Số     -" + after;
                }

                // Số và ký hiệu có thể được phân cách bằng "/" hoặc "-" (hoặc cả hai).
                int hyphenIdx = content.IndexOf('-');
                int slashIdx = content.IndexOf('/');
                int splitIdx = -1;

                // The number ends at the earlier of the first hyphen and the first slash, so both
                // "5-BC/ĐU" and "5/BC" split after the 5.
                if (hyphenIdx >= 0 && slashIdx >= 0) {
                    splitIdx = Math.Min(hyphenIdx, slashIdx);
                }
                else if (hyphenIdx >= 0) {
                    splitIdx = hyphenIdx;
                }
                else if (slashIdx >= 0) {
                    splitIdx = slashIdx;
                }

                // splitIdx cannot be 0 here, since a leading separator returned above. When there
                // is no separator it is −1, and the code falls through to the single-token case.
                if (splitIdx > 0) 
                {
                    string before = content.Substring(0, splitIdx).Trim();
                    string after = content.Substring(splitIdx + 1).Trim();

                    // Same hyphen-to-slash rule as above. Example: "12-BC-ĐU" gives before "12"
                    // and after "BC/ĐU".
                    if (after.Contains("-") && !after.Contains("/")) {
                        int idx = after.IndexOf('-');
                        after = after.Substring(0, idx) + "/" + after.Substring(idx + 1);
                    }

                    if (string.IsNullOrEmpty(after)) after = "...";
                    
                    int num;
                    // A single digit 1–9 is padded to two digits, so "5" becomes "05". "0", "10"
                    // and longer text are left as they are.
                    if (int.TryParse(before, out num) && num >= 1 && num <= 9 && before.Length == 1) {
                        before = "0" + num;
                    }
                    
                    // A number part with no digit, such as "..." or letters only, gives way to the
                    // blank gap. Trace: "Số 5-BC/ĐU" gives content "5-BC/ĐU", a split at index 1,
                    // before "05" and after "BC/ĐU", so the result is "Số 05-BC/ĐU".
                    if (string.IsNullOrEmpty(before) || before == "..." || !System.Text.RegularExpressions.Regex.IsMatch(before, @"\d")) 
                        return "Số     -" + after;
                    return "Số " + before + "-" + after;
                }

                // Default case: single missing token
                int singleNum;
                // With no separator at all, a lone digit is padded and a pure number gets a "..."
                // code: "Số 7" becomes "Số 07-...". An empty or "..." content gives the fully
                // blank form. Any other text becomes the code after the blank gap.
                if (int.TryParse(content, out singleNum) && singleNum >= 1 && singleNum <= 9 && content.Length == 1) {
                    content = "0" + singleNum;
                }
                if (string.IsNullOrEmpty(content) || content == "...") return "Số     -...";
                if (System.Text.RegularExpressions.Regex.IsMatch(content, "^\\d+$")) return "Số " + content + "-...";
                return "Số     -" + content.TrimStart('/', '-', ' ');
            }
            else
            {
                // Default documents: standard format "Số: ... / ..."
                string temp = content.TrimStart();
                // State form: a leading slash or hyphen means there is no number, so a run of
                // spaces is kept before the slash. Example: "Số: /QĐ" becomes "Số:" followed by
                // spaces and "/QĐ".
                if (temp.StartsWith("/") || temp.StartsWith("-"))
                {
                    string after = temp.TrimStart('/', '-', ' ').Trim();
                    return prefix + "      /" + after;
                }
                // Only the first slash splits, and hyphens are left as written. Example:
                // "12/QĐ-UBND" gives "Số: 12/QĐ-UBND". An empty code after the slash becomes
                // "...", so "12/" gives "Số: 12/...".
                int slashIdx = content.IndexOf('/');
                if (slashIdx > 0)
                {
                    string before = content.Substring(0, slashIdx).Trim();
                    string after = content.Substring(slashIdx + 1).Trim();
                    if (string.IsNullOrEmpty(before)) before = "      ";
                    if (string.IsNullOrEmpty(after)) after = "...";
                    return prefix + before + "/" + after;
                }
                // Text without a slash is kept after the prefix as it is, for example "Số: 15".
                return prefix + content;
            }
        }

        /// <summary>
        /// Puts the place-and-date line into the form "place, ngày ...". The first NGAY in the
        /// stripped copy splits the text. A trailing comma and its spaces are removed from the
        /// place, and a missing place becomes "...". Example: "Hà Nội ngày X tháng Y năm Z" gives
        /// "Hà Nội, ngày X tháng Y năm Z", and "Ngày X tháng Y" gives "..., ngày X tháng Y" with
        /// the word in lower case. Text without NGAY comes back trimmed, empty input gives the
        /// blank template, and the output maps to itself.
        /// </summary>
        public static string NormalizeDocDate(string rawDate)
        {
            string cleaned = (rawDate ?? "").Trim();
            if (string.IsNullOrEmpty(cleaned)) return "..., ngày ... tháng ... năm 20...";

            string unsigned = ConvertToUnsigned(cleaned).ToUpperInvariant();
            int ngayIdx = unsigned.IndexOf("NGAY");
            if (ngayIdx >= 0)
            {
                string loc = cleaned.Substring(0, ngayIdx).Trim();
                if (loc.EndsWith(","))
                    loc = loc.Substring(0, loc.Length - 1).Trim();

                if (string.IsNullOrEmpty(loc)) loc = "...";
                // ngayIdx + 4 skips the four letters of the word in the original text. The same
                // offset works on both strings because stripping keeps one character per
                // precomposed letter.
                string rest = cleaned.Substring(ngayIdx + 4).Trim();
                return loc + ", ngày " + rest;
            }
            return cleaned;
        }

        /// <summary>
        /// Looks at the first three tables only and returns the first one that looks like a header.
        /// It must have at least two columns, or two cells in its first row. Its stripped
        /// upper-case text must hold the motto or party name, or both a number word and a date
        /// word, or UBND with a number word. Returns null for a null document, a document without
        /// tables, or no match.
        /// </summary>
        public static Table FindExistingHeaderTable(Document doc)
        {
            if (doc == null || doc.Tables.Count == 0) return null;
            int maxTbl = Math.Min(doc.Tables.Count, 3);
            for (int i = 1; i <= maxTbl; i++)
            {
                Table tbl = doc.Tables[i];
                if (tbl.Columns.Count >= 2 || tbl.Rows[1].Cells.Count >= 2)
                {
                    string txt = tbl.Range.Text;
                    string txtUnsigned = ConvertToUnsigned(txt).ToUpperInvariant();
                    if (txtUnsigned.Contains("CONG HOA XA HOI") || 
                        txtUnsigned.Contains("DANG CONG SAN") || 
                        txtUnsigned.Contains("DOC LAP - TU DO") ||
                        ((txtUnsigned.Contains("SO ") && txtUnsigned.Contains("NGAY ")) || (txtUnsigned.Contains("UBND") && (txtUnsigned.Contains("SO:") || txtUnsigned.Contains("SO ")))))
                    {
                        return tbl;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Guesses whether the document is a personal paper (an application, explanation,
        /// commitment or authorisation) rather than one issued by an organisation. A header table
        /// that mentions an agency word settles it as organisational at once. Otherwise the first
        /// ten paragraphs outside tables set three flags. The result is true only when a personal
        /// title was seen and no agency or number line was; the motto flag is collected but does
        /// not change the result.
        /// </summary>
        public static bool IsPersonalDocument(Document doc)
        {
            if (doc == null || doc.Paragraphs.Count == 0) return false;

            Table headerTbl = FindExistingHeaderTable(doc);
            if (headerTbl != null)
            {
                string headTxt = ConvertToUnsigned(headerTbl.Range.Text ?? "").ToUpperInvariant();
                // These are substring tests on the stripped text, so a number line ("Số ...") or a
                // department name ("Sở ...") anywhere in the table is enough.
                if (headTxt.Contains("UBND") || headTxt.Contains("BO ") || headTxt.Contains("SO ") || headTxt.Contains("DANG CONG SAN") || headTxt.Contains("BAN ") || headTxt.Contains("CUC "))
                {
                    return false;
                }
            }

            int maxCheck = Math.Min(doc.Paragraphs.Count, 10);
            bool hasNationalMotto = false;
            bool hasPersonalDocName = false;
            bool hasOrganizationalAgency = false;

            for (int i = 1; i <= maxCheck; i++)
            {
                Paragraph p = doc.Paragraphs[i];
                // Paragraphs inside tables are skipped, since the header table was already judged
                // above.
                if (p.Range.Tables.Count > 0) continue;

                string txt = (p.Range.Text ?? "").Trim();
                if (string.IsNullOrEmpty(txt)) continue;

                string unsigned = ConvertToUnsigned(txt).ToUpperInvariant();
                
                if (unsigned.Contains("CONG HOA XA HOI") || unsigned.Contains("DOC LAP - TU DO"))
                {
                    hasNationalMotto = true;
                }

                // Personal titles count when the line starts with them, or anywhere in the line
                // for the longer "DON ..." forms.
                if (unsigned.StartsWith("DON ") || unsigned == "DON" ||
                    unsigned.StartsWith("BAN TUONG TRINH") ||
                    unsigned.StartsWith("BAN CAM KET") ||
                    unsigned.StartsWith("GIAY UY QUYEN") ||
                    unsigned.StartsWith("GIAY XIN ") ||
                    unsigned.Contains("DON XIN ") ||
                    unsigned.Contains("DON DE NGHI") ||
                    unsigned.Contains("DON KHIEU NAI") ||
                    unsigned.Contains("DON TO CAO"))
                {
                    hasPersonalDocName = true;
                }

                // Agency lines are recognised by the shared RegexPatterns matchers on the accented
                // text, and by number-line or provincial-committee keywords on the stripped text.
                if (RegexPatterns.AdminAgency.IsMatch(txt) ||
                    RegexPatterns.PartyAgency.IsMatch(txt) ||
                    unsigned.StartsWith("SO:") || unsigned.StartsWith("SO :") ||
                    unsigned.Contains("UBND ") || unsigned.Contains("TINH UY"))
                {
                    hasOrganizationalAgency = true;
                }
            }

            // A personal title with no agency line is the only case that returns true.
            if (hasPersonalDocName && !hasOrganizationalAgency) return true;
            if (hasNationalMotto && !hasOrganizationalAgency)
            {
                if (hasPersonalDocName) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the two motto lines among the first six non-table paragraphs and rewrites them
        /// with the standard wording and look. The country name is set bold 12.5 pt, and the motto
        /// line bold 13.5 pt, underlined, with 6 pt after. Each line is taken from its first match,
        /// and a paragraph holding both phrases counts only as the country line. A missing line is
        /// left alone, and nothing is moved into a table.
        /// </summary>
        public static void FormatPersonalDocumentHeader(Document doc)
        {
            if (doc == null || doc.Paragraphs.Count == 0) return;

            int maxLook = Math.Min(doc.Paragraphs.Count, 6);
            Paragraph motto1Para = null;
            Paragraph motto2Para = null;

            for (int i = 1; i <= maxLook; i++)
            {
                Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) continue;

                string txt = (p.Range.Text ?? "").Trim();
                string unsigned = ConvertToUnsigned(txt).ToUpperInvariant();

                if (unsigned.Contains("CONG HOA XA HOI") && motto1Para == null)
                {
                    motto1Para = p;
                }
                else if (unsigned.Contains("DOC LAP - TU DO") && motto2Para == null)
                {
                    motto2Para = p;
                }
            }

            if (motto1Para != null)
            {
                // The whole paragraph range, including its mark, is replaced with text ending in
                // \r. This keeps the paragraph count and drops any old spelling or line breaks.
                motto1Para.Range.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r";
                motto1Para.Range.Font.Name = "Times New Roman";
                motto1Para.Range.Font.Size = 12.5f;
                motto1Para.Range.Font.Bold = 1;
                motto1Para.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                motto1Para.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                motto1Para.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                motto1Para.Range.ParagraphFormat.SpaceBefore = 0f;
                motto1Para.Range.ParagraphFormat.SpaceAfter = 0f;
            }

            if (motto2Para != null)
            {
                motto2Para.Range.Text = "Độc lập - Tự do - Hạnh phúc\r";
                motto2Para.Range.Font.Name = "Times New Roman";
                motto2Para.Range.Font.Size = 13.5f;
                motto2Para.Range.Font.Bold = 1;
                motto2Para.Range.Font.Underline = WdUnderline.wdUnderlineSingle;
                motto2Para.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                motto2Para.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                motto2Para.Range.ParagraphFormat.SpaceBefore = 0f;
                motto2Para.Range.ParagraphFormat.SpaceAfter = 6f;
            }
        }

        /// <summary>
        /// Bóc tách Header thô (chưa có Table) và chuyển thành Table không viền.
        /// </summary>
        public static bool ConvertRawHeaderToTable(Document doc, RulePackType rulePack)
        {
            // Builds the header table from loose paragraphs. It scans the first twelve non-table
            // paragraphs up to the document title and collects agency lines into leftText, the
            // number into rightNum and the date into rightDate. Then it deletes everything from
            // the first paragraph through the last header paragraph, inserts a borderless 2×2
            // table at the start and fills it. It returns false and leaves the document untouched
            // when there are fewer than two paragraphs or when no motto, number or date was found.
            // rightNum ends up in the left cell of row 2.
            if (doc == null || doc.Paragraphs.Count < 2) return false;

            int maxSearch = Math.Min(doc.Paragraphs.Count, 12);
            string leftText = "";
            string rightNum = "";
            string rightDate = "";

            bool foundMotto = false;
            // lastHeaderParaIdx is the 1-based index of the last paragraph taken as header. It
            // bounds the range deleted later and stays 0 if nothing was taken.
            int lastHeaderParaIdx = 0;

            for (int i = 1; i <= maxSearch; i++)
            {
                Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) continue;

                string txt = p.Range.Text ?? "";
                string cleaned = txt.Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                if (cleaned.Length == 0) continue;

                string unsigned = ConvertToUnsigned(cleaned).ToUpperInvariant();
                // The title line ends the header. unsigned is already stripped, and
                // IsDocumentTitle gives the same answer for it.
                if (IsDocumentTitle(unsigned)) break;

                string leftLine = "";
                string rightLine = "";
                bool hasTableCols = false;

                // With tabs, the first non-empty part is the left column and the last non-empty
                // part the right; parts in between are overwritten. The line counts as two columns
                // only when both sides are non-empty.
                if (cleaned.Contains("\t"))
                {
                    string[] parts = cleaned.Split('\t');
                    foreach (string part in parts)
                    {
                        string v = part.Trim();
                        if (v.Length > 0)
                        {
                            if (string.IsNullOrEmpty(leftLine)) leftLine = v;
                            else rightLine = v;
                        }
                    }
                    if (!string.IsNullOrEmpty(leftLine) && !string.IsNullOrEmpty(rightLine))
                    {
                        hasTableCols = true;
                    }
                }
                else if (cleaned.Contains("   "))
                {
                    string normalized = cleaned;
                    while (normalized.Contains("    "))
                    {
                        normalized = normalized.Replace("    ", "   ");
                    }
                    normalized = normalized.Replace("   ", "\t");
                    string[] parts = normalized.Split('\t');
                    foreach (string part in parts)
                    {
                        string v = part.Trim();
                        if (v.Length > 0)
                        {
                            if (string.IsNullOrEmpty(leftLine)) leftLine = v;
                            else rightLine = v;
                        }
                    }
                    if (!string.IsNullOrEmpty(leftLine) && !string.IsNullOrEmpty(rightLine))
                    {
                        hasTableCols = true;
                    }
                }

                if (hasTableCols)
                {
                    lastHeaderParaIdx = i;
                    string leftUnsigned = ConvertToUnsigned(leftLine).ToUpperInvariant();
                    string rightUnsigned = ConvertToUnsigned(rightLine).ToUpperInvariant();

                    // A left part starting with a number word becomes the number. Any other left
                    // part is added as another agency line, joined with \r\n.
                    if (IsDocNumberLine(leftLine))
                    {
                        rightNum = leftLine;
                    }
                    else
                    {
                        if (leftText.Length > 0) leftText += "\r\n";
                        leftText += leftLine;
                    }

                    // The right part is either the motto, which is only flagged because the
                    // standard text is written later, or a date, which here needs NGAY, THANG and
                    // NAM as separate words.
                    if (rightUnsigned.Contains("CONG HOA XA HOI") || rightUnsigned.Contains("DANG CONG SAN") || rightUnsigned.Contains("DOC LAP - TU DO"))
                    {
                        foundMotto = true;
                    }
                    else if (rightUnsigned.Contains("NGAY ") && rightUnsigned.Contains(" THANG ") && rightUnsigned.Contains(" NAM "))
                    {
                        rightDate = rightLine;
                    }
                }
                else
                {
                    // Single-column lines: a motto, date or number line each extends the header.
                    if (unsigned.Contains("CONG HOA XA HOI") || unsigned.Contains("DANG CONG SAN") || unsigned.Contains("DOC LAP - TU DO"))
                    {
                        foundMotto = true;
                        lastHeaderParaIdx = i;
                    }
                    else if (unsigned.Contains("NGAY ") && unsigned.Contains(" THANG ") && unsigned.Contains(" NAM "))
                    {
                        rightDate = cleaned;
                        lastHeaderParaIdx = i;
                    }
                    else if (IsDocNumberLine(cleaned))
                    {
                        rightNum = cleaned;
                        lastHeaderParaIdx = i;
                    }
                    else
                    {
                        string stripped = cleaned.Replace("-", "").Replace("_", "").Replace(" ", "").Replace("*", "");
                        // A line made only of dashes, underscores, stars and spaces extends the
                        // header without adding text.
                        if (stripped.Length == 0)
                        {
                            lastHeaderParaIdx = i;
                        }
                        else
                        {
                            // Other text joins the agency block only while the last header
                            // paragraph found so far is before the fifth, so body text further
                            // down is not pulled in. Such a line later on is skipped without
                            // extending the header.
                            if (lastHeaderParaIdx < 5)
                            {
                                if (leftText.Length > 0) leftText += "\r\n";
                                leftText += cleaned;
                                lastHeaderParaIdx = i;
                            }
                        }
                    }
                }
            }

            // Agency text alone is not enough to treat the block as a header.
            if (!foundMotto && string.IsNullOrEmpty(rightNum) && string.IsNullOrEmpty(rightDate))
            {
                return false;
            }

            if (lastHeaderParaIdx == 0) return false;

            // Xóa các đoạn văn bản thô nằm trên bảng
            Range headerRange = doc.Range(doc.Paragraphs[1].Range.Start, doc.Paragraphs[lastHeaderParaIdx].Range.End);
            // The deleted range runs from the first paragraph to the last header paragraph, so
            // skipped or unrecognised paragraphs in between are removed too.
            headerRange.Delete();

            // Tạo Table đầu trang
            Range insertRange = doc.Range(0, 0);
            // After the delete the document starts where the header was, so the table goes at
            // position 0.
            Table tbl = doc.Tables.Add(insertRange, 2, 2);
            tbl.Borders.Enable = 0;

            // Chuẩn hoá văn bản nhận diện được
            rightNum = NormalizeDocNumber(rightNum, rulePack);
            // Both values are normalised. An empty number becomes "" and an empty date becomes the
            // blank template.
            rightDate = NormalizeDocDate(rightDate);

            bool isPersonal = (rulePack == RulePackType.PersonalDoc);
            
            if (isPersonal)
            {
                // Party layout: placeholder agency lines are used when none were found, a "*" line
                // goes under the agency, and the party name goes on the right.
                if (string.IsNullOrEmpty(leftText)) leftText = "TỈNH ỦY...\r\nĐẢNG ỦY...";
                if (!leftText.Contains("*")) leftText += "\r\n*";
                tbl.Cell(1, 1).Range.Text = leftText;
                tbl.Cell(2, 1).Range.Text = rightNum;

                tbl.Cell(1, 2).Range.Text = "ĐẢNG CỘNG SẢN VIỆT NAM";
                tbl.Cell(2, 2).Range.Text = rightDate;
            }
            else
            {
                // State layout: placeholder agency lines are used when none were found, and the
                // two-line national motto goes on the right. The separator under the agency is
                // appended later, when FormatExistingHeaderTable rebuilds cell (1,1) of the
                // two-row table.
                if (string.IsNullOrEmpty(leftText)) leftText = "UBND TỈNH...\r\nSỞ...";
                tbl.Cell(1, 1).Range.Text = leftText;
                tbl.Cell(2, 1).Range.Text = rightNum;

                tbl.Cell(1, 2).Range.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r\nĐộc lập - Tự do - Hạnh phúc";
                tbl.Cell(2, 2).Range.Text = rightDate;
            }

            // Format Table
            FormatExistingHeaderTable(tbl, rulePack);

            return true;
        }

        /// <summary>
        /// Brings any two-column header table to the house layout in a fixed order. It removes
        /// every border and padding, reads the usable page width, moves a number or date out of a
        /// single-row table into a new second row, and cleans leftover number and date lines out of
        /// row 1. It then sizes the columns and styles the agency cell, the motto cell and the
        /// row-2 cells. Each step reads the cell text left by the step before. The whole body is
        /// one try with an empty catch, so an error stops the remaining steps and leaves the table
        /// partly formatted.
        /// </summary>
        public static void FormatExistingHeaderTable(Table tbl, RulePackType rulePack)
        {
            if (tbl == null) return;

            try
            {
                // 1. Xóa toàn bộ viền bao quanh Table Header
                tbl.Borders.Enable = 0;

                WdBorderType[] tableBorders = new WdBorderType[] {
                    WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, 
                    WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight, 
                    WdBorderType.wdBorderHorizontal, WdBorderType.wdBorderVertical
                };
                foreach (var b in tableBorders)
                {
                    // Each border type is set in its own try, so a type the table does not accept
                    // does not stop the others.
                    try { tbl.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                }

                if (tbl.Rows.Count >= 1)
                {
                    // Fixed autofit lets the column widths set below stick, and rows may not break
                    // across pages. KeepWithNext (−1 is true in Word) keeps the header on the same
                    // page as the text after it.
                    tbl.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitFixed);
                    tbl.Rows.WrapAroundText = 0;
                    tbl.Rows.LeftIndent = 0;
                    tbl.Rows.Alignment = WdRowAlignment.wdAlignRowLeft;
                    tbl.Rows.AllowBreakAcrossPages = 0;
                    tbl.Range.ParagraphFormat.KeepWithNext = -1;
                    tbl.LeftPadding = 0;
                    tbl.RightPadding = 0;
                    tbl.TopPadding = 0;
                    tbl.BottomPadding = 0;

                    for (int i = 1; i <= tbl.Rows.Count; i++)
                    {
                        Row row = tbl.Rows[i];
                        try { row.Borders.Enable = 0; } catch { }
                        WdBorderType[] rowBorders = new WdBorderType[] {
                            WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, 
                            WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight, 
                            WdBorderType.wdBorderHorizontal
                        };
                        foreach (var b in rowBorders)
                        {
                            try { row.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                        }

                        for (int c = 1; c <= row.Cells.Count; c++)
                        {
                            Cell cell = row.Cells[c];
                            try { cell.Borders.Enable = 0; } catch { }
                            WdBorderType[] cellBorders = new WdBorderType[] {
                                WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, 
                                WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight, 
                                WdBorderType.wdBorderDiagonalDown, WdBorderType.wdBorderDiagonalUp
                            };
                            foreach (var b in cellBorders)
                            {
                                try { cell.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                            }
                            cell.LeftPadding = 0;
                            cell.RightPadding = 0;
                            cell.TopPadding = 0;
                            cell.BottomPadding = 0;

                            foreach (Paragraph pInCell in cell.Range.Paragraphs)
                            {
                                try { pInCell.Range.ParagraphFormat.Borders.Enable = 0; } catch { }
                                WdBorderType[] pBorders = new WdBorderType[] { 
                                    WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, 
                                    WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight 
                                };
                                foreach (var b in pBorders)
                                {
                                    try { pInCell.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                                }
                            }
                        }
                    }
                }

                // 2. Chỉnh Size cột theo khổ giấy
                bool isPersonal = (rulePack == RulePackType.PersonalDoc);
                float usableWidth = 0;
                try
                {
                    // Usable width is page width minus the left and right margins, in points. If
                    // reading it fails, it stays 0.
                    usableWidth = (float)(tbl.Range.Document.PageSetup.PageWidth - tbl.Range.Document.PageSetup.LeftMargin - tbl.Range.Document.PageSetup.RightMargin);
                }
                catch { }

                // Any width outside the 140–200 mm band, including the 0 from a failed read, is
                // replaced by 165 mm.
                if (usableWidth < UnitConverter.MmToPt(140) || usableWidth > UnitConverter.MmToPt(200))
                {
                    usableWidth = UnitConverter.MmToPt(165);
                }

                // Tách dòng số / ngày tháng sang hàng 2 khi Table chỉ có 1 hàng
                if (tbl.Rows.Count == 1 && tbl.Columns.Count >= 2)
                {
                    // Single-row tables are split here. The first number line of cell (1,1) and
                    // the first date line of cell (1,2) are pulled out. Agency and motto lines are
                    // kept, separators are dropped, and a "*" line is only remembered.
                    List<string> leftLines = new List<string>();
                    string foundNum = "";
                    bool hasStar = false;
                    for (int p = 1; p <= tbl.Cell(1, 1).Range.Paragraphs.Count; p++)
                    {
                        string clean = (tbl.Cell(1, 1).Range.Paragraphs[p].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        if (string.IsNullOrEmpty(clean)) continue;

                        if (IsDocNumberLine(clean))
                        {
                            if (string.IsNullOrEmpty(foundNum)) foundNum = clean;
                        }
                        else if (clean == "*")
                        {
                            hasStar = true;
                        }
                        else if (!IsSeparatorLine(clean))
                        {
                            leftLines.Add(clean);
                        }
                    }

                    List<string> rightLines = new List<string>();
                    string foundDate = "";
                    for (int p = 1; p <= tbl.Cell(1, 2).Range.Paragraphs.Count; p++)
                    {
                        string clean = (tbl.Cell(1, 2).Range.Paragraphs[p].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                        if (string.IsNullOrEmpty(clean)) continue;

                        string unsigned = ConvertToUnsigned(clean).ToUpperInvariant();
                        // A date here needs NGAY plus THANG or NAM, a looser test than the one in
                        // ConvertRawHeaderToTable.
                        if (unsigned.Contains("NGAY ") && (unsigned.Contains("THANG ") || unsigned.Contains("NAM ")))
                        {
                            if (string.IsNullOrEmpty(foundDate)) foundDate = clean;
                            continue;
                        }
                        rightLines.Add(clean);
                    }

                    // Nothing changes unless a number or a date was found. Rows.Add appends the
                    // new row at the bottom, and it becomes row 2.
                    if (!string.IsNullOrEmpty(foundNum) || !string.IsNullOrEmpty(foundDate))
                    {
                        try
                        {
                            Row newRow = tbl.Rows.Add();
                            if (isPersonal)
                            {
                                // Party layout: a star is added under the agency whenever there is
                                // agency text, even if the source had none, and the right cell
                                // becomes the party name.
                                if (!hasStar && leftLines.Count > 0) hasStar = true;
                                if (hasStar) leftLines.Add("*");
                                tbl.Cell(1, 1).Range.Text = string.Join("\r", leftLines);
                                tbl.Cell(1, 2).Range.Text = "ĐẢNG CỘNG SẢN VIỆT NAM";
                            }
                            else
                            {
                                // State layout: the separator goes under the agency lines, and the
                                // standard motto is written when the right cell held nothing but
                                // the date.
                                if (leftLines.Count > 0) leftLines.Add(UnderlineFormatter.CreateSolidSeparator(7));
                                tbl.Cell(1, 1).Range.Text = string.Join("\r", leftLines);
                                if (rightLines.Count == 0)
                                {
                                    rightLines.Add("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM");
                                    rightLines.Add("Độc lập - Tự do - Hạnh phúc");
                                }
                                tbl.Cell(1, 2).Range.Text = string.Join("\r", rightLines);
                            }
                            // Row 2 gets the normalised number and date, and a missing one leaves
                            // its cell empty.
                            newRow.Cells[1].Range.Text = !string.IsNullOrEmpty(foundNum) ? NormalizeDocNumber(foundNum, rulePack) : "";
                            newRow.Cells[2].Range.Text = !string.IsNullOrEmpty(foundDate) ? NormalizeDocDate(foundDate) : "";
                        }
                        catch { }
                    }
                }

                // Dọn các dòng số / ngày tháng còn sót ở hàng 1
                if (tbl.Rows.Count >= 2 && tbl.Columns.Count >= 2)
                {
                    try
                    {
                        // Tables with two or more rows: cell (1,1) is rebuilt from its agency
                        // lines only, dropping number lines, separators and stars. Then exactly
                        // one star (party) or one separator (state) is appended. The filter
                        // already removed "*", so the star is always appended. An empty agency
                        // list leaves the cell as it is.
                        List<string> agencyLines = new List<string>();
                        for (int p = 1; p <= tbl.Cell(1, 1).Range.Paragraphs.Count; p++)
                        {
                            string clean = (tbl.Cell(1, 1).Range.Paragraphs[p].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                            if (!string.IsNullOrEmpty(clean) && !IsDocNumberLine(clean) && !IsSeparatorLine(clean) && clean != "*")
                            {
                                agencyLines.Add(clean);
                            }
                        }
                        if (agencyLines.Count > 0)
                        {
                            if (isPersonal)
                            {
                                if (!agencyLines.Contains("*")) agencyLines.Add("*");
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
                        // Cell (1,2): the party layout always becomes the party name. The state
                        // layout drops date lines only when a date is present and another line
                        // remains, so a cell holding only a date is not emptied.
                        if (isPersonal)
                        {
                            tbl.Cell(1, 2).Range.Text = "ĐẢNG CỘNG SẢN VIỆT NAM";
                        }
                        else
                        {
                            List<string> mottoLines = new List<string>();
                            bool hasDate = false;
                            for (int p = 1; p <= tbl.Cell(1, 2).Range.Paragraphs.Count; p++)
                            {
                                string clean = (tbl.Cell(1, 2).Range.Paragraphs[p].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                                if (string.IsNullOrEmpty(clean)) continue;

                                string unsigned = ConvertToUnsigned(clean).ToUpperInvariant();
                                if (unsigned.Contains("NGAY ") && (unsigned.Contains("THANG ") || unsigned.Contains("NAM ")))
                                {
                                    hasDate = true;
                                    continue;
                                }
                                mottoLines.Add(clean);
                            }
                            if (hasDate && mottoLines.Count > 0)
                            {
                                tbl.Cell(1, 2).Range.Text = string.Join("\r", mottoLines);
                            }
                        }
                    }
                    catch { }
                }

                // Có dòng dài (cơ quan cấp trên) thì nén cỡ chữ cơ quan nhỏ hơn
                string c1Text = "";
                try { c1Text = tbl.Cell(1, 1).Range.Text ?? ""; } catch { }
                // hasSuperiorLine is true when cell (1,1) has a text line of 23 or more characters
                // that is not a number, separator or star. A line that long is treated as a
                // superior agency and lowers the agency font sizes below.
                bool hasSuperiorLine = false;
                string[] lines = c1Text.Split(new[] { '\r', '\n', '\a' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string l in lines)
                {
                    string lTrim = l.Trim();
                    if (lTrim.Length >= 23 && !IsDocNumberLine(lTrim) && !IsSeparatorLine(lTrim) && lTrim != "*")
                    {
                        hasSuperiorLine = true;
                        break;
                    }
                }

                // In both layouts the two widths add up to the usable width. Party: right is 80
                // mm, or 78 mm when usable is under 160 mm, and left is the rest but at least 84
                // mm. Example: 165 mm gives 85/80, while 150 mm gives 72/78, raised to 84 with
                // right cut to 66. State: left is 65 mm and right the rest but at least 98 mm; 165
                // mm gives 65/100 and 150 mm gives 52/98.
                float leftW, rightW;
                if (isPersonal)
                {
                    // Cột phải (ĐẢNG CỘNG SẢN VIỆT NAM) rộng 80mm (78mm với khổ hẹp), cột trái tối thiểu 84mm
                    rightW = UnitConverter.MmToPt(80);
                    if (usableWidth < UnitConverter.MmToPt(160))
                    {
                        rightW = UnitConverter.MmToPt(78);
                    }
                    leftW = usableWidth - rightW;
                    if (leftW < UnitConverter.MmToPt(84))
                    {
                        leftW = UnitConverter.MmToPt(84);
                        rightW = usableWidth - leftW;
                    }
                }
                else
                {
                    // Cột trái (Cơ quan) rộng 65mm, cột phải (Quốc hiệu) tối thiểu 98mm
                    leftW = UnitConverter.MmToPt(65);
                    rightW = usableWidth - leftW;
                    if (rightW < UnitConverter.MmToPt(98))
                    {
                        rightW = UnitConverter.MmToPt(98);
                        leftW = usableWidth - rightW;
                    }
                }

                tbl.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPoints;
                // The table's preferred width is set in points to the sum. Then the columns, and
                // each row's cells one by one, get the same widths, with side padding cleared
                // again per cell.
                tbl.PreferredWidth = leftW + rightW;

                tbl.Columns[1].Width = leftW;
                tbl.Columns[2].Width = rightW;

                for (int i = 1; i <= tbl.Rows.Count; i++)
                {
                    // Rows with fewer than two cells keep their widths.
                    if (tbl.Rows[i].Cells.Count >= 2)
                    {
                        tbl.Rows[i].Cells[1].LeftPadding = 0;
                        tbl.Rows[i].Cells[1].RightPadding = 0;
                        tbl.Rows[i].Cells[2].LeftPadding = 0;
                        tbl.Rows[i].Cells[2].RightPadding = 0;
                        tbl.Rows[i].Cells[1].Width = leftW;
                        tbl.Rows[i].Cells[2].Width = rightW;
                    }
                }

                // ======================== CỘT 1 ========================
                Cell c1 = tbl.Cell(1, 1);
                // Cell (1,1) gets borders off and a centred, single-spaced Times New Roman base
                // for the whole cell before the paragraphs are styled one by one.
                c1.Borders.Enable = 0;
                WdBorderType[] c1Borders = new WdBorderType[] {
                    WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom, 
                    WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight
                };
                foreach (var b in c1Borders)
                {
                    try { c1.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                }
                c1.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                c1.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                c1.Range.ParagraphFormat.SpaceBefore = 0;
                c1.Range.ParagraphFormat.SpaceAfter = 0;
                c1.Range.ParagraphFormat.FirstLineIndent = 0;
                c1.Range.ParagraphFormat.LeftIndent = 0;
                c1.Range.ParagraphFormat.RightIndent = 0;
                c1.Range.Font.Name = "Times New Roman";

                int pc1 = c1.Range.Paragraphs.Count;
                int docNumPara1 = -1;
                int starPara1 = -1;
                int sepPara1 = -1;
                List<int> agencyParaIdxs1 = new List<int>();

                // Each paragraph goes into one class, checked in the order number, star,
                // separator, agency. For number, star and separator the last matching paragraph
                // wins, and empty paragraphs fall into none.
                for (int p = 1; p <= pc1; p++)
                {
                    string pText = c1.Range.Paragraphs[p].Range.Text ?? "";
                    string clean = pText.Replace("\r", "").Replace("\a", "").Trim();

                    if (IsDocNumberLine(clean)) docNumPara1 = p;
                    else if (clean == "*") starPara1 = p;
                    else if (IsSeparatorLine(clean)) sepPara1 = p;
                    else if (clean.Length > 0) agencyParaIdxs1.Add(p);
                }

                // Xác định các đoạn thuộc cơ quan ban hành
                HashSet<int> c1GroupBParaIdxs = IdentifyIssuingAgencyParaIndices(c1, agencyParaIdxs1);

                // c1GroupBParaIdxs holds the issuing-agency paragraphs, drawn bold. The other
                // agency paragraphs are the superior agency, drawn regular and smaller.
                if (isPersonal)
                {
                    // Party layout without a star: a paragraph is inserted after the last agency
                    // line, the paragraph count is read again, and the first star or first empty
                    // paragraph after that line is turned into "*".
                    if (starPara1 <= 0 && agencyParaIdxs1.Count > 0)
                    {
                        try
                        {
                            int lastTextIdx = agencyParaIdxs1[agencyParaIdxs1.Count - 1];
                            Paragraph lastPara = c1.Range.Paragraphs[lastTextIdx];
                            lastPara.Range.InsertParagraphAfter();
                            pc1 = c1.Range.Paragraphs.Count;
                            for (int p = 1; p <= pc1; p++)
                            {
                                string clean = (c1.Range.Paragraphs[p].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                                if (clean == "*" || (p > lastTextIdx && clean.Length == 0))
                                {
                                    starPara1 = p;
                                    c1.Range.Paragraphs[p].Range.Text = "*\r";
                                    break;
                                }
                            }
                        }
                        catch { }
                    }

                    // The bound is read again on every pass, so the loop follows paragraphs added
                    // or removed inside it.
                    for (int p = 1; p <= c1.Range.Paragraphs.Count; p++)
                    {
                        Paragraph para = c1.Range.Paragraphs[p];
                        string pText = para.Range.Text ?? "";
                        string pClean = pText.Replace("\r", "").Replace("\a", "").Trim();

                        para.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        para.Format.FirstLineIndent = 0;
                        para.Format.LeftIndent = 0;
                        para.Format.RightIndent = 0;
                        para.Format.SpaceBefore = 0;
                        para.Format.SpaceAfter = 0;
                        para.Range.Font.Name = "Times New Roman";
                        para.Range.Font.Underline = WdUnderline.wdUnderlineNone;

                        // A bottom paragraph border would draw a line under the text, so it is
                        // removed and only the star or separator text closes the block.
                        try { para.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }

                        // Party sizes: the number is 14 pt regular and the star 14 pt. The issuing
                        // agency is bold 14 pt, or 13 with a superior line. Superior agency lines
                        // are 13 pt, or 12 when they have 25 or more characters or a superior line
                        // exists.
                        if (p == docNumPara1)
                        {
                            para.Range.Text = NormalizeDocNumber(pClean, rulePack) + "\r";
                            para.Range.Font.Size = 14;
                            para.Range.Font.Bold = 0;
                            para.Range.Font.Italic = 0;
                        }
                        else if (p == starPara1 || pClean == "*")
                        {
                            para.Range.Text = "*\r";
                            para.Range.Font.Size = 14;
                            para.Range.Font.Bold = 0;
                            para.Range.Font.Italic = 0;
                        }
                        else if (c1GroupBParaIdxs.Contains(p))
                        {
                            para.Range.Font.Size = hasSuperiorLine ? 13 : 14;
                            para.Range.Font.Bold = -1;
                            para.Range.Font.Italic = 0;
                        }
                        else if (agencyParaIdxs1.Contains(p))
                        {
                            para.Range.Font.Size = (pClean.Length >= 25 || hasSuperiorLine) ? 12 : 13;
                            para.Range.Font.Bold = 0;
                            para.Range.Font.Italic = 0;
                        }
                        else
                        {
                            // Empty leftover paragraphs are cleared.
                            if (pClean.Length == 0)
                            {
                                try { para.Range.Text = ""; } catch { }
                            }
                        }
                    }
                }
                else
                {
                    // State layout without a separator: the same insertion as the party star, but
                    // the new paragraph gets the line from
                    // UnderlineFormatter.CreateSolidSeparator(7).
                    if (sepPara1 <= 0 && agencyParaIdxs1.Count > 0)
                    {
                        try
                        {
                            int lastTextIdx = agencyParaIdxs1[agencyParaIdxs1.Count - 1];
                            Paragraph lastPara = c1.Range.Paragraphs[lastTextIdx];
                            lastPara.Range.InsertParagraphAfter();
                            pc1 = c1.Range.Paragraphs.Count;
                            for (int p = 1; p <= pc1; p++)
                            {
                                string clean = (c1.Range.Paragraphs[p].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                                if (IsSeparatorLine(clean) || (p > lastTextIdx && clean.Length == 0))
                                {
                                    sepPara1 = p;
                                    c1.Range.Paragraphs[p].Range.Text = UnderlineFormatter.CreateSolidSeparator(7) + "\r";
                                    break;
                                }
                            }
                        }
                        catch { }
                    }
                    
                    float agencyFontSize = hasSuperiorLine ? 12f : 13f;
                    for (int p = c1.Range.Paragraphs.Count; p >= 1; p--)
                    {
                        Paragraph para = c1.Range.Paragraphs[p];
                        string pText = para.Range.Text ?? "";
                        string pClean = pText.Replace("\r", "").Replace("\a", "").Trim();
                        // strippedSep is empty for blank and dash-only paragraphs. Those are
                        // cleared unless they are the number, an issuing line or the chosen
                        // separator.
                        string strippedSep = pClean.Replace("-", "").Replace("—", "").Replace("_", "").Replace("*", "").Replace(" ", "");

                        if (strippedSep.Length == 0 && p != docNumPara1 && !c1GroupBParaIdxs.Contains(p) && p != sepPara1)
                        {
                            try { para.Range.Text = ""; } catch { }
                            continue;
                        }

                        para.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        para.Format.FirstLineIndent = 0;
                        para.Format.LeftIndent = 0;
                        para.Format.RightIndent = 0;
                        para.Format.SpaceBefore = 0;
                        para.Format.SpaceAfter = 0;
                        para.Range.Font.Name = "Times New Roman";
                        para.Range.Font.Underline = WdUnderline.wdUnderlineNone;

                        try { para.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }

                        // State sizes: the number is 13 pt regular and the separator 10 pt bold.
                        // The issuing agency is bold 13 pt, or 12 with a superior line. Other
                        // agency lines are 13 pt, 12 from 23 characters or with a superior line,
                        // and 11.5 from 28 characters. Example: a 30-character superior line gets
                        // 11.5 pt.
                        if (p == docNumPara1)
                        {
                            para.Range.Text = NormalizeDocNumber(pClean, rulePack) + "\r";
                            para.Range.Font.Size = 13;
                            para.Range.Font.Bold = 0;
                            para.Range.Font.Italic = 0;
                        }
                        else if (p == sepPara1 || IsSeparatorLine(pClean))
                        {
                            para.Range.Text = UnderlineFormatter.CreateSolidSeparator(7) + "\r";
                            para.Range.Font.Size = 10;
                            para.Range.Font.Bold = -1;
                            para.Range.Font.Italic = 0;
                        }
                        else if (c1GroupBParaIdxs.Contains(p))
                        {
                            para.Range.Font.Size = agencyFontSize;
                            para.Range.Font.Bold = -1;
                            para.Range.Font.Italic = 0;
                        }
                        else if (agencyParaIdxs1.Contains(p))
                        {
                            if (pClean.Length >= 28)
                            {
                                para.Range.Font.Size = 11.5f;
                            }
                            else if (pClean.Length >= 23 || hasSuperiorLine)
                            {
                                para.Range.Font.Size = 12f;
                            }
                            else
                            {
                                para.Range.Font.Size = 13f;
                            }
                            para.Range.Font.Bold = 0;
                            para.Range.Font.Italic = 0;
                        }
                    }
                }

                // ======================== CỘT 2 ========================
                Cell c2 = tbl.Cell(1, 2);
                // Cell (1,2) gets the same border and paragraph base as cell (1,1).
                c2.Borders.Enable = 0;
                WdBorderType[] c2Borders = new WdBorderType[] {
                    WdBorderType.wdBorderTop, WdBorderType.wdBorderBottom,
                    WdBorderType.wdBorderLeft, WdBorderType.wdBorderRight
                };
                foreach (var b in c2Borders)
                {
                    try { c2.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                }
                c2.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                c2.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                c2.Range.ParagraphFormat.SpaceBefore = 0;
                c2.Range.ParagraphFormat.SpaceAfter = 0;
                c2.Range.ParagraphFormat.FirstLineIndent = 0;
                c2.Range.ParagraphFormat.LeftIndent = 0;
                c2.Range.ParagraphFormat.RightIndent = 0;
                c2.Range.Font.Name = "Times New Roman";

                string c2Raw = c2.Range.Text ?? "";
                // Only the end-of-cell mark is dropped, so paragraph marks stay. If the country
                // name is broken between VIỆT and NAM by any kind of break, the break becomes a
                // space and the cell text is written back.
                string c2Clean = c2Raw.Replace("\a", "");
                if (c2Clean.Contains("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT"))
                {
                    if (c2Clean.Contains("VIỆT\r\nNAM") || c2Clean.Contains("VIỆT\rNAM") || c2Clean.Contains("VIỆT\nNAM") || c2Clean.Contains("VIỆT\u000BNAM") || c2Clean.Contains("VIỆT \rNAM"))
                    {
                        string fixedText = c2Clean.Replace("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT\r\nNAM", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM")
                                                 .Replace("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT\rNAM", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM")
                                                 .Replace("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT\nNAM", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM")
                                                 .Replace("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT\u000BNAM", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM")
                                                 .Replace("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT \rNAM", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM");
                        c2.Range.Text = fixedText;
                    }
                }

                int pc2 = c2.Range.Paragraphs.Count;
                int dateParaIdx2 = -1;
                // dateParaIdx2 is the first paragraph holding a date, or −1 when there is none.
                // Both layouts use it.
                for (int p = 1; p <= pc2; p++)
                {
                    string pClean = (c2.Range.Paragraphs[p].Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    string unsigned = ConvertToUnsigned(pClean).ToUpperInvariant();
                    if (unsigned.Contains("NGAY ") && (unsigned.Contains("THANG ") || unsigned.Contains("NAM ")))
                    {
                        dateParaIdx2 = p; break;
                    }
                }

                if (isPersonal)
                {
                    // Party table with two or more rows: the date lives in row 2, so cell (1,2) is
                    // reset to just the party name, bold 15 pt and underlined.
                    if (tbl.Rows.Count >= 2)
                    {
                        c2.Range.Text = "ĐẢNG CỘNG SẢN VIỆT NAM";
                        c2.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        c2.Range.ParagraphFormat.FirstLineIndent = 0;
                        c2.Range.ParagraphFormat.LeftIndent = 0;
                        c2.Range.ParagraphFormat.RightIndent = 0;
                        c2.Range.ParagraphFormat.SpaceBefore = 0;
                        c2.Range.ParagraphFormat.SpaceAfter = 0;
                        c2.Range.Font.Name = "Times New Roman";
                        c2.Range.Font.Size = 15;
                        c2.Range.Font.Bold = -1;
                        c2.Range.Font.Italic = 0;
                        c2.Range.Font.Underline = WdUnderline.wdUnderlineSingle;
                    }
                    else
                    {
                        // Single-row party table: the date paragraph is italic 14 pt, or 13 when
                        // the right column is under 79 mm and the text has 28 or more characters.
                        // It is normalised only if it lacks the lower-case "ngày". The first
                        // paragraph, or any party-name line, becomes the party name at 15 pt, or
                        // 14 under 78 mm. Empty paragraphs shrink to 6 pt spacers.
                        for (int p = 1; p <= c2.Range.Paragraphs.Count; p++)
                        {
                            Paragraph para = c2.Range.Paragraphs[p];
                            string pText = para.Range.Text ?? "";
                            string pClean = pText.Replace("\r", "").Replace("\a", "").Trim();
                            string unsigned = ConvertToUnsigned(pClean).ToUpperInvariant();

                            para.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                            para.Format.FirstLineIndent = 0;
                            para.Format.LeftIndent = 0;
                            para.Format.RightIndent = 0;
                            para.Format.SpaceBefore = 0;
                            para.Format.SpaceAfter = 0;
                            para.Range.Font.Name = "Times New Roman";

                            if (p == dateParaIdx2 || (unsigned.Contains("NGAY ") && (unsigned.Contains("THANG ") || unsigned.Contains("NAM "))))
                            {
                                if (!pClean.Contains("ngày"))
                                {
                                    para.Range.Text = NormalizeDocDate(pClean);
                                }
                                para.Range.Font.Size = (rightW < UnitConverter.MmToPt(79) && pClean.Length >= 28) ? 13 : 14;
                                para.Range.Font.Bold = 0;
                                para.Range.Font.Italic = -1;
                                para.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                            }
                            else if (p == 1 || unsigned.Contains("DANG CONG SAN"))
                            {
                                if (pClean != "ĐẢNG CỘNG SẢN VIỆT NAM")
                                {
                                    para.Range.Text = "ĐẢNG CỘNG SẢN VIỆT NAM\r";
                                }
                                para.Range.Font.Size = rightW < UnitConverter.MmToPt(78) ? 14 : 15;
                                para.Range.Font.Bold = -1;
                                para.Range.Font.Italic = 0;
                                para.Range.Font.Underline = WdUnderline.wdUnderlineSingle;
                            }
                            else if (pClean.Length == 0)
                            {
                                para.Range.Font.Size = 6;
                                para.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                            }
                        }
                    }
                }
                else
                {
                    // State layout: the bound pc2 was read before this loop. Blank and dash-only
                    // paragraphs other than the first two and the date are cleared.
                    for (int p = pc2; p >= 1; p--)
                    {
                        Paragraph para = c2.Range.Paragraphs[p];
                        string pText = para.Range.Text ?? "";
                        string pClean = pText.Replace("\r", "").Replace("\a", "").Trim();
                        string strippedSep = pClean.Replace("-", "").Replace("—", "").Replace("_", "").Replace("*", "").Replace(" ", "");

                        if (strippedSep.Length == 0 && p != 1 && p != 2 && p != dateParaIdx2)
                        {
                            try { para.Range.Text = ""; } catch { }
                            continue;
                        }

                        para.Format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        para.Format.FirstLineIndent = 0;
                        para.Format.LeftIndent = 0;
                        para.Format.RightIndent = 0;
                        para.Format.SpaceBefore = 0;
                        para.Format.SpaceAfter = 0;
                        para.Range.Font.Name = "Times New Roman";

                        // State sizes: the date is italic 14 pt (13 for HDND). The first line, the
                        // country name, is bold 12 pt (13 for HDND). The second line, the motto,
                        // is bold 13 pt and underlined. Later non-blank lines keep only the base
                        // format.
                        if (p == dateParaIdx2)
                        {
                            para.Range.Font.Size = (rulePack == RulePackType.HDND) ? 13 : 14;
                            para.Range.Font.Bold = 0;
                            para.Range.Font.Italic = -1;
                            para.Range.Font.Underline = WdUnderline.wdUnderlineNone;

                            try { para.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                        }
                        else if (p == 1)
                        {
                            para.Range.Font.Size = (rulePack == RulePackType.HDND) ? 13 : 12;
                            para.Range.Font.Bold = -1;
                            para.Range.Font.Italic = 0;
                            para.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                        }
                        else if (p == 2)
                        {
                            para.Range.Font.Size = 13;
                            para.Range.Font.Bold = -1;
                            para.Range.Font.Italic = 0;
                            para.Range.Font.Underline = WdUnderline.wdUnderlineSingle;
                        }
                    }
                }

                // ======================== DÒNG 2: DÒNG SỐ / NGÀY THÁNG ========================
                if (tbl.Rows.Count >= 2)
                {
                    // Row 2 left holds the number: regular 14 pt in the party layout, 13 pt
                    // otherwise. It is normalised again, and since NormalizeDocNumber maps its own
                    // output to itself, text written earlier is unchanged.
                    Cell r2c1 = tbl.Cell(2, 1);
                    r2c1.Borders.Enable = 0;
                    foreach (var b in c1Borders) { try { r2c1.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { } }
                    r2c1.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                    r2c1.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                    r2c1.Range.ParagraphFormat.SpaceBefore = 0;
                    r2c1.Range.ParagraphFormat.SpaceAfter = 0;
                    r2c1.Range.ParagraphFormat.FirstLineIndent = 0;
                    r2c1.Range.ParagraphFormat.LeftIndent = 0;
                    r2c1.Range.ParagraphFormat.RightIndent = 0;
                    r2c1.Range.Font.Name = "Times New Roman";
                    r2c1.Range.Font.Size = isPersonal ? 14 : 13;
                    r2c1.Range.Font.Bold = 0;
                    r2c1.Range.Font.Italic = 0;
                    r2c1.Range.Font.Underline = WdUnderline.wdUnderlineNone;

                    string r2c1Text = (r2c1.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    if (!string.IsNullOrEmpty(r2c1Text))
                    {
                        // The font settings are applied again after the text is replaced, so the
                        // new text carries them.
                        r2c1.Range.Text = NormalizeDocNumber(r2c1Text, rulePack);
                        r2c1.Range.Font.Size = isPersonal ? 14 : 13;
                        r2c1.Range.Font.Bold = 0;
                        r2c1.Range.Font.Italic = 0;
                        r2c1.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                    }
                    // Underlines and paragraph borders are cleared on every paragraph, so no line
                    // is drawn under the number.
                    foreach (Paragraph pInCell in r2c1.Range.Paragraphs)
                    {
                        pInCell.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                        pInCell.Range.ParagraphFormat.Borders.Enable = 0;
                        try { pInCell.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                    }

                    // Row 2 right holds the date: italic 14 pt, or 13 pt for HDND or for a date of
                    // 28 or more characters in a party table whose right column is under 79 mm.
                    Cell r2c2 = tbl.Cell(2, 2);
                    r2c2.Borders.Enable = 0;
                    foreach (var b in c2Borders) { try { r2c2.Borders[b].LineStyle = WdLineStyle.wdLineStyleNone; } catch { } }
                    r2c2.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                    r2c2.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                    r2c2.Range.ParagraphFormat.SpaceBefore = 0;
                    r2c2.Range.ParagraphFormat.SpaceAfter = 0;
                    r2c2.Range.ParagraphFormat.FirstLineIndent = 0;
                    r2c2.Range.ParagraphFormat.LeftIndent = 0;
                    r2c2.Range.ParagraphFormat.RightIndent = 0;
                    r2c2.Range.Font.Name = "Times New Roman";
                    r2c2.Range.Font.Size = (rulePack == RulePackType.HDND) ? 13 : 14;
                    r2c2.Range.Font.Bold = 0;
                    r2c2.Range.Font.Italic = -1;
                    r2c2.Range.Font.Underline = WdUnderline.wdUnderlineNone;

                    string r2c2Text = (r2c2.Range.Text ?? "").Replace("\r", "").Replace("\a", "").Trim();
                    if (!string.IsNullOrEmpty(r2c2Text))
                    {
                        r2c2.Range.Text = NormalizeDocDate(r2c2Text);
                        r2c2.Range.Font.Size = (rulePack == RulePackType.HDND || (isPersonal && rightW < UnitConverter.MmToPt(79) && r2c2Text.Length >= 28)) ? 13 : 14;
                        r2c2.Range.Font.Bold = 0;
                        r2c2.Range.Font.Italic = -1;
                        r2c2.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                    }
                    foreach (Paragraph pInCell in r2c2.Range.Paragraphs)
                    {
                        pInCell.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                        pInCell.Range.ParagraphFormat.Borders.Enable = 0;
                        try { pInCell.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                    }
                }
            }
            catch { }
        }
        #endregion

        #region Table Construction
        /// <summary>
        /// Replaces the header with a new table built from HeaderData instead of reusing the old
        /// layout. With existingTable, that table is deleted and stray number and date paragraphs
        /// outside it are removed. Without one, the raw header paragraphs are found and deleted. A
        /// new 2×2 table goes where the old header began, is filled from data with fixed
        /// placeholders for missing parts, styled by FormatExistingHeaderTable, and returned. A
        /// null data is filled by ComponentDataExtractor.ExtractHeaderData, and a null document
        /// returns null.
        /// </summary>
        public static Table RebuildHeaderCleanly(Document doc, HeaderData data, RulePackType rulePack, Table existingTable = null)
        {
            if (doc == null) return null;
            if (data == null) data = ComponentDataExtractor.ExtractHeaderData(doc, existingTable, rulePack);

            int insertStart = 0;
            if (existingTable != null)
            {
                try
                {
                    // The old table's start is kept as the insertion point before the delete. If
                    // reading it fails, insertion falls back to 0.
                    insertStart = existingTable.Range.Start;
                    existingTable.Delete();
                }
                catch {}
                
                // Dọn dẹp các đoạn văn thô đang lẫn lộn ngoài Table mà thuộc về Header
                try
                {
                    // Only the first eight paragraphs are checked, stopping at the title. A
                    // paragraph is removed when it equals the stored date or number, or looks like
                    // a date or number line, and only when data holds that field.
                    int scanLimit = Math.Min(doc.Paragraphs.Count, 8);
                    for (int i = 1; i <= scanLimit; i++)
                    {
                        if (i > doc.Paragraphs.Count) break;
                        Paragraph p = doc.Paragraphs[i];
                        if (p.Range.Tables.Count > 0) continue;

                        string txt = (p.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                        if (string.IsNullOrEmpty(txt)) continue;

                        if (IsDocumentTitle(txt)) break;

                        string uTxt = ConvertToUnsigned(txt).ToUpperInvariant();
                        bool isDateLine = !string.IsNullOrEmpty(data.DateText) && (txt == data.DateText.Trim() || (uTxt.Contains("NGAY ") && (uTxt.Contains("THANG ") || uTxt.Contains("NAM "))));
                        bool isNumLine = !string.IsNullOrEmpty(data.DocNumber) && (txt == data.DocNumber.Trim() || IsDocNumberLine(txt));

                        if (isDateLine || isNumLine)
                        {
                            p.Range.Delete();
                            i--; // Lùi chỉ số vòng lặp để kiểm tra đoạn tiếp theo thế chỗ
                            // The limit shrinks with each deletion, so the window still ends at
                            // the same original paragraph.
                            scanLimit--;
                        }
                    }
                }
                catch { }
            }
            else
            {
                // Without a table, the header ends at the last of the first twelve paragraphs that
                // is a motto, number, date, separator or star line. While the header is still
                // within the first five paragraphs, a tabbed, wide-spaced or agency-pattern line
                // also counts. Scanning stops at the title.
                int maxSearch = Math.Min(doc.Paragraphs.Count, 12);
                int lastHdrIdx = 0;
                for (int i = 1; i <= maxSearch; i++)
                {
                    Paragraph p = doc.Paragraphs[i];
                    if (p.Range.Tables.Count > 0) continue;

                    string txt = p.Range.Text ?? "";
                    string cleaned = txt.Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                    if (cleaned.Length == 0) continue;

                    string unsigned = ConvertToUnsigned(cleaned).ToUpperInvariant();
                    if (IsDocumentTitle(unsigned)) break;

                    bool isMotto = unsigned.Contains("CONG HOA XA HOI") || unsigned.Contains("DANG CONG SAN") || unsigned.Contains("DOC LAP - TU DO");
                    bool isDoc = IsDocNumberLine(cleaned);
                    bool isDate = unsigned.Contains("NGAY ") && (unsigned.Contains("THANG ") || unsigned.Contains("NAM "));
                    bool isSep = IsSeparatorLine(cleaned) || cleaned == "*";
                    bool isTableCols = (lastHdrIdx < 5 && (cleaned.Contains("\t") || cleaned.Contains("   ") || RegexPatterns.AdminAgency.IsMatch(cleaned) || RegexPatterns.PartyAgency.IsMatch(cleaned)));

                    if (isMotto || isDoc || isDate || isSep || isTableCols)
                    {
                        lastHdrIdx = i;
                    }
                }
                // The range from the first paragraph to the header end is deleted and its start
                // becomes the insertion point. If nothing was found, the table goes at position 0,
                // in front of the existing text.
                if (lastHdrIdx > 0)
                {
                    try
                    {
                        Range hdrRange = doc.Range(doc.Paragraphs[1].Range.Start, doc.Paragraphs[lastHdrIdx].Range.End);
                        insertStart = hdrRange.Start;
                        hdrRange.Delete();
                    }
                    catch { }
                }
            }

            // Chèn Table Header mới
            insertStart = Math.Min(insertStart, Math.Max(0, doc.Content.End - 1));
            // insertStart was clamped to at most one before the content end, so it stays inside
            // the document after the deletions above.
            Range add = doc.Range(insertStart, insertStart);
            Table tbl = doc.Tables.Add(add, 2, 2);
            tbl.Borders.Enable = 0;

            bool isPersonal = (rulePack == RulePackType.PersonalDoc);

            string c1Final = "";
            // Agency cell: the superior agency above the issuing agency when both exist, otherwise
            // whichever exists, otherwise fixed placeholder names. A "*" line (party) or the
            // separator line (state) is then appended.
            if (!string.IsNullOrEmpty(data.SuperiorAgency) && !string.IsNullOrEmpty(data.IssuingAgency))
            {
                c1Final = data.SuperiorAgency + "\r\n" + data.IssuingAgency;
            }
            else if (!string.IsNullOrEmpty(data.IssuingAgency))
            {
                c1Final = data.IssuingAgency;
            }
            else if (!string.IsNullOrEmpty(data.SuperiorAgency))
            {
                c1Final = data.SuperiorAgency;
            }
            else
            {
                c1Final = isPersonal ? "TỈNH ỦY BÌNH DƯƠNG\r\nĐẢNG ỦY KHỐI CƠ QUAN" : "ỦY BAN NHÂN DÂN\r\nTỈNH BÌNH DƯƠNG";
            }

            if (isPersonal)
            {
                c1Final += "\r\n*";
            }
            else
            {
                c1Final += "\r\n" + UnderlineFormatter.CreateSolidSeparator(7);
            }

            // Xếp Nội dung vào Table
            tbl.Cell(1, 1).Range.Text = c1Final;
            // The number and date are normalised here, and FormatExistingHeaderTable normalises
            // row 2 again, which leaves the text unchanged.
            tbl.Cell(2, 1).Range.Text = !string.IsNullOrEmpty(data.DocNumber) ? NormalizeDocNumber(data.DocNumber, rulePack) : "";
            
            if (isPersonal)
            {
                tbl.Cell(1, 2).Range.Text = "ĐẢNG CỘNG SẢN VIỆT NAM";
            }
            else
            {
                tbl.Cell(1, 2).Range.Text = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM\r\nĐộc lập - Tự do - Hạnh phúc";
            }
            // A missing date gets the same blank template NormalizeDocDate returns for empty
            // input.
            tbl.Cell(2, 2).Range.Text = !string.IsNullOrEmpty(data.DateText) ? NormalizeDocDate(data.DateText) : "..., ngày ... tháng ... năm 20...";

            // Format Table
            FormatExistingHeaderTable(tbl, rulePack);

            // Dòng nghỉ (Empty Paragraph Spacing)
            try
            {
                Range rangeAfter = tbl.Range;
                // When the table ends within two characters of the document end, a paragraph is
                // added after it, so the header is followed by an empty line rather than closing
                // the document.
                rangeAfter.Collapse(WdCollapseDirection.wdCollapseEnd); 
                if (doc.Paragraphs.Count == 0 || rangeAfter.End >= doc.Content.End - 2)
                {
                    rangeAfter.InsertParagraphAfter(); 
                }
            }
            catch { }

            return tbl;
        }

        public static void AutoInsertMissingHeader(Document doc, RulePackType rulePack)
        {
            if (doc == null) return;
            // With no data and no table, RebuildHeaderCleanly extracts the data itself and takes
            // the raw-paragraph path.
            RebuildHeaderCleanly(doc, null, rulePack, null);
        }
        #endregion
    }
}
