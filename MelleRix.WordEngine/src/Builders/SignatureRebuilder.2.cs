/*
 * Finds, rebuilds and formats the closing block of Vietnamese administrative Word documents
 * through Word interop. That block holds the "Nơi nhận" recipient list, the signer authority, the
 * title and the signer's name. Detection works on text passed through ConvertToUnsigned and
 * ToUpperInvariant, which is then matched against keyword lists and compiled regexes.
 * IsLikelySignatureTable, IsDocEndingWithSignatureBlock and HasRawSignatureCueNearEnd use that
 * detection to decide whether a block already exists. Converters turn trailing raw paragraphs into
 * borderless 1×2 or 1×N tables, and RebuildSignatureCleanly writes a fresh 1×2 table; both kinds
 * end in FormatExistingSignatureTable or FormatMultiSignerTable. AutoInsertMissingSignature runs
 * the checks in a fixed order, and tags the template table it creates so
 * CleanDuplicatePlaceholderSignatures and RebuildSignatureCleanly can recognise it later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Personalization;
using MelleRix.Core.Rules;
using Word = Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Builders
{
    /// <summary>
    /// All members are static; the shared fields are read-only lookup tables and compiled regexes
    /// that nothing here modifies, so calls keep no state between them.
    /// </summary>
    public static class SignatureRebuilder
    {
        /// <summary>
        /// Used wherever Vietnamese letters change case, so lower, upper and title casing follow
        /// Vietnamese culture rules rather than the current thread culture.
        /// </summary>
        private static readonly CultureInfo ViCulture = new CultureInfo("vi-VN");

        /// <summary>
        /// Giữ nguyên viết tắt/mã cơ quan phổ biến khi chuẩn hóa văn bản IN HOA → sentence case.
        /// Tránh "ubnd" → "Ubnd".
        /// </summary>
        private static readonly HashSet<string> RecipientAcronyms = new HashSet<string>
        {
            "UBND","HĐND","MTTQ","UBMTTQ","UBKT","VPUB","VPCP","TTCP","TTG","BCH","BTV","BTC",
            "TƯ","TW","QH","ĐBQH","TAND","VKSND","CA","BCA","BQP","BTP","STP","ĐU","ĐUQS",
            "LĐLĐ","CĐ","ĐTN","HLHPN","HND","HCCB","CCB","CNTT","GDĐT","LĐTBXH","TNMT",
            "PTNT","VHTTDL","KHĐT","GTVT","KHCN","VT","VP","TP","TX","UV","QĐ","NĐ","PCT","CT",
            "GĐ","PGĐ","TT","KT","HC","TC","TCCB","TCHC","KHTC","NV","PV","XD"
        };

        /// <summary>
        /// Returns true only when the text has no lowercase character and at least four letters;
        /// digits and punctuation are ignored. "UBND" gives true, "VT." gives false (2 letters) and
        /// "UBND tỉnh" gives false; null or empty gives false.
        /// </summary>
        internal static bool IsAllUpperText(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            int letters = 0;
            foreach (char ch in s)
            {
                if (char.IsLower(ch)) return false;
                if (char.IsLetter(ch)) letters++;
            }
            return letters >= 4;
        }

        /// <summary>
        /// Rewrites each run of letters and combining marks on its own: listed acronyms stay as
        /// they are, every other word is lowered with the Vietnamese culture. The HashSet uses the
        /// default ordinal comparer, so only the upper-case forms match; callers only pass text
        /// that IsAllUpperText accepted.
        /// </summary>
        private static string ToSentenceCaseKeepAcronyms(string s)
        {
            return Regex.Replace(s, @"[\p{L}\p{M}]+", m =>
            {
                string w = m.Value;
                if (RecipientAcronyms.Contains(w)) return w;
                string ru = ConvertToUnsigned(w).ToUpperInvariant();
                // A word of two or more letters with no A, E, I, O, U or Y once diacritics are
                // removed is kept as an acronym; "BCĐ" becomes "BCD", which has no vowel, so it
                // stays "BCĐ".
                if (ru.Length >= 2 && ru.IndexOfAny("AEIOUY".ToCharArray()) < 0) return w;
                return w.ToLower(ViCulture);
            });
        }

        /// <summary>
        /// Cleans one recipient line: a block heading becomes "Nơi nhận:", and a bulleted item is
        /// rewritten with the "- " bullet, tidied spacing and a capital first letter. Any other
        /// line, including whitespace-only ones, is returned untouched and untrimmed.
        /// </summary>
        internal static string NormalizeRecipientLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return line;
            string t = line.Trim();
            if (t.Length == 0) return line;
            // Matching on the unsigned upper form lets "NƠI NHẬN:", "Nơi nhận" and "Noi nhan :"
            // all hit the heading test.
            string ru = ConvertToUnsigned(t).ToUpperInvariant();

            // Dòng tiêu đề khối: "NƠI NHẬN:" → "Nơi nhận:"
            if (Regex.IsMatch(ru, @"^NOI\s*NHAN\s*:?$")) return "Nơi nhận:";

            // Only lines that start with one of these bullet marks and have text after it are
            // rewritten; the bullet kind is not kept, so "+", "•" and dashes all end up as "- ".
            var m = Regex.Match(t, @"^[-–—+•]\s*(.+)$");
            if (!m.Success) return line;

            string rest = m.Groups[1].Value;
            rest = Regex.Replace(rest, @"\s{2,}", " ");          // khoảng cách thừa
            rest = Regex.Replace(rest, @"\s+(?=[,;:.)])", "");   // trước dấu câu
            rest = Regex.Replace(rest, @"\(\s+", "(");
            // A space is added after a comma or colon only when a letter follows, so "Như trên,Sở"
            // becomes "Như trên, Sở" while "1,5" keeps its shape.
            rest = Regex.Replace(rest, @"([,:])(?=\p{L})", "$1 "); // sau dấu phẩy/hai chấm

            // Trace: "+  SỞ TÀI CHÍNH  ;" gives rest "SỞ TÀI CHÍNH  ;", then "SỞ TÀI CHÍNH;",
            // which is all upper, so it is lowered and capitalised below to produce "- Sở tài
            // chính;".
            if (IsAllUpperText(rest))
                rest = ToSentenceCaseKeepAcronyms(rest);

            // Only the first character is raised, so a lowercase item such as "như trên;" becomes
            // "Như trên;" while the rest of its casing is left alone.
            if (rest.Length > 0 && char.IsLower(rest[0]))
                rest = char.ToUpper(rest[0], ViCulture) + rest.Substring(1);

            return "- " + rest.Trim();
        }

        /// <summary>
        /// Applies NormalizeRecipientLine to one Word paragraph, line by line, and writes back only
        /// when the text changed. Empty paragraphs, tab-separated ones and ones holding fields are
        /// left alone, and any COM error is swallowed.
        /// </summary>
        private static void NormalizeRecipientParagraph(Word.Paragraph p)
        {
            try
            {
                var r = p.Range;
                string text = r.Text ?? "";
                int end = text.Length;
                while (end > 0 && (text[end - 1] == '\r' || text[end - 1] == '\u0007' ||
                                   text[end - 1] == '\n')) end--;
                if (end == 0) return;

                string body = text.Substring(0, end);
                if (body.IndexOf('\t') >= 0) return; // chữ ký nhiều cột — giữ nguyên

                var lines = body.Split('\u000B');
                for (int i = 0; i < lines.Length; i++)
                    lines[i] = NormalizeRecipientLine(lines[i]);
                string newBody = string.Join("\u000B", lines);

                // The change test comes before the field test, so an unchanged paragraph causes no
                // COM writes at all.
                if (newBody == body) return;
                // Assigning Range.Text over a field replaces the field, so paragraphs containing
                // fields are never rewritten.
                if (r.Fields.Count > 0) return;

                // A duplicate range is narrowed instead of p.Range, so the paragraph's own range
                // is not moved; the duplicate is released once written.
                var target = r.Duplicate;
                target.SetRange(r.Start, r.Start + end);
                target.Text = newBody;
                MelleRix.WordEngine.Interop.ComReleaser.Release(ref target);
            }
            catch { }
        }

        /// <summary>
        /// Strips Vietnamese diacritics: FormD decomposition splits tone and vowel marks into
        /// combining characters, the regex removes them, and đ/Đ, which do not decompose, are
        /// mapped by hand. "Nơi nhận" becomes "Noi nhan"; null or empty gives "". Every keyword
        /// test in this class compares against this form, usually upper-cased.
        /// </summary>
        public static string ConvertToUnsigned(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string regEx = @"\p{IsCombiningDiacriticalMarks}+";
            string temp = text.Normalize(NormalizationForm.FormD);
            string noDiacritics = Regex.Replace(temp, regEx, string.Empty).Replace('đ', 'd').Replace('Đ', 'D');
            return noDiacritics;
        }

        /// <summary>
        /// Bảng cross-document có thể có Columns trỏ sang source row (chỉ 1 dòng),
        /// hoặc đổi Columns.Count mà không đồng bộ Rows (ghi đè để gom cell → rỗng/sai).
        /// </summary>
        public static bool HasAtLeastTwoColumns(Word.Table tbl)
        {
            // Three independent probes, each in its own try so a failing COM access falls through
            // to the next: column count, cell count of the first row, then total cell count. A
            // one-column table with two or more rows also passes the last probe, because its range
            // holds two cells.
            if (tbl == null) return false;
            try
            {
                if (tbl.Columns.Count >= 2) return true;
            }
            catch { }
            try
            {
                if (tbl.Rows.Count > 0 && tbl.Rows[1].Cells.Count >= 2) return true;
            }
            catch { }
            try
            {
                if (tbl.Range.Cells.Count >= 2) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Detect if the document is a decision/regulation/circular/plan with attachments.
        /// In these documents, the text "./." and the signature block belong to the attached document, NOT here.
        /// </summary>
        public static bool IsDocumentAttachedToDecision(Word.Document doc)
        {
            // Looks at the first ten paragraphs that are not inside a table; table paragraphs are
            // skipped without being counted. The document counts as attached to a decision when
            // any of those ten is an indicator line.
            if (doc == null || doc.Paragraphs.Count == 0) return false;
            
            // Only check the first 10 non-table paragraphs
            int checkedParagraphs = 0;
            for (int i = 1; i <= doc.Paragraphs.Count; i++)
            {
                Word.Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) continue;
                
                checkedParagraphs++;
                if (checkedParagraphs > 10) break; // Safe-guard: stop after checking first 10 actual paragraphs
                
                string t = (p.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\u0007", "").Trim();
                if (IsAttachedDecisionIndicatorLine(t))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Needs both a "kèm theo" phrase naming a decision, regulation, resolution, circular or
        /// directive, and a leading form. "(Ban hành kèm theo Quyết định số …)" passes; "Căn cứ …
        /// kèm theo Quyết định …" fails because it starts with neither a bracket nor "KEM THEO".
        /// Empty text and text over 300 characters give false.
        /// </summary>
        public static bool IsAttachedDecisionIndicatorLine(string text)
        {
            string raw = (text ?? "").Trim();
            if (raw.Length == 0 || raw.Length > 300) return false;
            
            string ru = ConvertToUnsigned(raw).ToUpperInvariant();

            bool hasKeyword = ru.Contains("KEM THEO QUYET DINH") ||
                              ru.Contains("KEM THEO QUY DINH") ||
                              ru.Contains("KEM THEO NGHI QUYET") ||
                              ru.Contains("KEM THEO THONG TU") ||
                              ru.Contains("KEM THEO CHI THI");

            if (!hasKeyword)
            {
                return false;
            }

            // Trimming leading brackets, spaces and asterisks lets "* Kèm theo …" and "( Ban hành
            // kèm theo …" match the two prefix tests as well.
            string ruStrip = ru.TrimStart('(', '[', ' ', '*');
            // Strict attached binding indicators: must start with parenthesis/bracket, "BAN HANH KEM THEO", or "KEM THEO"
            return raw.StartsWith("(") || raw.StartsWith("[") || 
                   ruStrip.StartsWith("BAN HANH KEM THEO") || 
                   ruStrip.StartsWith("KEM THEO");
        }

        /// <summary>
        /// Mốc chữ ký mạnh — KHÔNG tính các tiêu đề tổ chức / "Độc lập - Tự do - Hạnh phúc".
        /// </summary>
        public static bool HasStrongSignatureAnchor(string tableText)
        {
            // Splits on paragraph, line, cell and tab separators so each column of a row is tested
            // as its own line. A line counts when it starts with a StrongSignatureLine prefix or
            // equals a SignerTitleLines entry exactly: "CHỦ TỊCH" matches, "Phó Chủ tịch UBND"
            // does not, and national-header lines match neither.
            if (string.IsNullOrEmpty(tableText)) return false;
            string cleaned = ConvertToUnsigned(tableText).ToUpperInvariant();
            foreach (string line in cleaned.Split(new[] { '\r', '\n', '\u0007', '\u000B', '\t' },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                string t = line.Trim();
                if (t.Length == 0) continue;
                if (StrongSignatureLine.IsMatch(t)) return true;
                foreach (var title in SignerTitleLines)
                {
                    if (t == title) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A filing line of the recipients ("Lưu: VT.", "- Lưu VP.", "Lưu hồ sơ"): it opens with
        /// "Lưu", and what follows is not a name of capitalised words as in the signer's name
        /// "Lưu Văn An".
        /// </summary>
        internal static bool IsFilingLine(string text)
        {
            // Null is treated as empty, and surrounding whitespace is trimmed before matching.
            return FilingLine.IsMatch((text ?? "").Trim());
        }

        /// <summary>
        /// After an optional bullet, "lưu" (case-insensitive) must not run on into a letter or
        /// digit. The negative lookahead then rejects lines whose remainder is only capitalised
        /// words. "Lưu: VT." passes; " Văn An" is all capitalised words, so that line fails; " VT"
        /// fails the name pattern because "T" is not lowercase, so "Lưu VT" passes.
        /// </summary>
        private static readonly Regex FilingLine = new Regex(
            @"^[-+–]?\s*(?i:lưu)(?![\p{L}\p{N}])(?!(\s+\p{Lu}\p{Ll}*)+$)",
            RegexOptions.Compiled);

        /// <summary>
        /// Applied to unsigned upper text; the dotted forms, slash forms and space-terminated forms
        /// ("TM ", "KT ") each count as an authority prefix.
        /// </summary>
        private static readonly Regex StrongSignatureLine = new Regex(
            @"^(NOI NHAN|TM\.|KT\.|TL\.|TUQ\.|Q\.|T/M |K/T |T/L |TM |KT |TL )",
            RegexOptions.Compiled);

        /// <summary>
        /// Compared with == against unsigned, upper-cased, trimmed lines, so entries must stay in
        /// that diacritic-free upper form to ever match.
        /// </summary>
        private static readonly string[] SignerTitleLines =
        {
            "CHU TICH","PHO CHU TICH","BI THU","PHO BI THU","GIAM DOC","PHO GIAM DOC",
            "BO TRUONG","THU TRUONG","CUC TRUONG","PHO CUC TRUONG","VU TRUONG",
            "HIEU TRUONG","VIEN TRUONG","TRUONG BAN","PHO TRUONG BAN","CHANH VAN PHONG",
            "CHINH UY","PHO CHINH UY","CHI HUY TRUONG","TU LENH","TONG GIAM DOC",
            "TRUONG PHONG","CHU NHIEM","NGUOI KY"
        };

        /// <summary>
        /// Rejects tables that carry national or organisation header text, have more than six rows
        /// or lack a strong anchor. In a document longer than 2000 characters it also rejects
        /// tables starting in the first 30%: with Content.End 10000, a table starting at 2500 is
        /// under 3000 and is rejected. COM errors give false.
        /// </summary>
        public static bool IsLikelySignatureTable(Word.Document doc, Word.Table tbl)
        {
            if (tbl == null) return false;
            try
            {
                string tblText = tbl.Range.Text ?? "";
                string ru = ConvertToUnsigned(tblText).ToUpperInvariant();
                if (ru.Contains("CONG HOA XA HOI") ||
                    HeaderRebuilder.ContainsOrganizationTitle(ru) ||
                    ru.Contains("DOC LAP - TU DO"))
                {
                    return false;
                }

                if (tbl.Rows.Count > 6) return false;
                if (!HasStrongSignatureAnchor(tblText)) return false;

                // Tables in the first 30% of a long document are not the signature block
                if (doc != null)
                {
                    int total = doc.Content.End;
                    if (total > 2000 && tbl.Range.Start < total * 0.3) return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// True when any line, once unsigned and upper-cased, equals one of the two default signer
        /// names that ConvertRawSignatureToTable and RebuildSignatureCleanly write when no name is
        /// known.
        /// </summary>
        private static bool IsPlaceholderSignatureText(string text)
        {
            string ru = ConvertToUnsigned(text ?? "").ToUpperInvariant();
            foreach (string line in ru.Split(new[] { '\r', '\n', '\u0007', '\u000B' },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                string t = line.Trim();
                if (t == "TRAN VAN B" || t == "NGUYEN VAN A") return true;
            }
            return false;
        }

        /// <summary>
        /// A table is owned only when all three hold: it carries the title set by
        /// AutoInsertMissingSignature, still shows a default signer name, and holds no image or
        /// other visual content. A template that has been given a real name or a picture no longer
        /// counts.
        /// </summary>
        private static bool IsOwnedPlaceholderSignature(Word.Document doc, Word.Table table)
        {
            return table.Title == "MelleRix_SignatureTemplate" &&
                   IsPlaceholderSignatureText(table.Range.Text) &&
                   !HeaderRebuilder.HasVisualContent(doc, table.Range);
        }

        /// <summary>
        /// A broad classifier used by PlaceEndMarkBeforeSignature to avoid putting "./." on a
        /// recipient or signer line. Recipient and filing phrases are tested first, then authority
        /// markers anywhere in the text, then role words.
        /// </summary>
        public static bool IsSignatureOrRecipientBlock(string rawText)
        {
            string t = (rawText ?? "").Trim();
            if (t.Length == 0) return false;

            string unsigned = ConvertToUnsigned(t).ToUpperInvariant();

            // Recipient places / footer references
            if (unsigned.Contains("NOI NHAN") ||
                unsigned.Contains("LUU: VT") ||
                unsigned.Contains("LUU VT") ||
                unsigned.Contains("LUU: TCHC") ||
                unsigned.Contains("NHU TREN") ||
                unsigned.Contains("NHU THANH PHAN") ||
                unsigned.Contains("LUU PN") ||
                unsigned.Contains("LUU:") ||
                unsigned.StartsWith("- LUU") ||
                unsigned.StartsWith("- NHU"))
            {
                return true;
            }

            // Signature format markers
            if (unsigned.Contains("TM.") || unsigned.Contains("KT.") || unsigned.Contains("TL.") ||
                unsigned.Contains("TUQ.") || unsigned.Contains("T/M") || unsigned.Contains("K/T") ||
                unsigned.Contains("T/L"))
            {
                return true;
            }

            // Any role keyword or short name line
            string[] roles = {
                "CHU TICH", "BI THU", "GIAM DOC", "HIEU TRUONG", "VIEN TRUONG",
                "TRUONG BAN", "TRUONG PHONG", "CHU NHIEM", "CHI HUY TRUONG", "CHINH UY",
                "CUC TRUONG", "VU TRUONG", "THU TRUONG", "TONG GIAM DOC", "NGUOI KY", "DAI DIEN"
            };

            foreach (var role in roles)
            {
                // Role words appear in body sentences too, so the role must be backed by a short
                // line, column spacing, or the role at the start or end. "Giám đốc" (short)
                // passes; an 80-character sentence naming the director mid-text fails.
                if (unsigned.Contains(role))
                {
                    // Prevent non-signature sentences that contain a role keyword (e.g. body text)
                    // A signature/name line is either short (<= 60 chars), contains tabs/multiple spaces for columns,
                    // or starts/ends with the role
                    if (t.Length <= 60 || t.Contains("\t") || t.Contains("  ") ||
                        unsigned.EndsWith(role) || unsigned.StartsWith(role))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removes owned template tables only when at least one other likely signature table
        /// exists. With a user's table plus a template, the template is deleted. When every
        /// candidate is a template, nothing is deleted. Returns true only if a deletion happened.
        /// </summary>
        public static bool CleanDuplicatePlaceholderSignatures(Word.Document doc)
        {
            if (doc == null || doc.Tables.Count < 2) return false;
            try
            {
                var candidates = new System.Collections.Generic.List<Word.Table>();
                for (int t = 1; t <= doc.Tables.Count; t++)
                {
                    Word.Table tbl = doc.Tables[t];
                    if (IsLikelySignatureTable(doc, tbl)) candidates.Add(tbl);
                }

                if (candidates.Count <= 1) return false;

                bool hasRealSignature = false;
                foreach (var cand in candidates)
                {
                    if (!IsOwnedPlaceholderSignature(doc, cand)) { hasRealSignature = true; break; }
                }
                if (!hasRealSignature) return false;

                bool deleted = false;
                // Deletion goes from the last candidate backwards, so removing a later table does
                // not shift the ranges of the earlier ones still to be checked.
                for (int i = candidates.Count - 1; i >= 0; i--)
                {
                    if (IsOwnedPlaceholderSignature(doc, candidates[i]))
                    {
                        try { candidates[i].Delete(); deleted = true; } catch { }
                    }
                }
                return deleted;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks back from the last paragraph over at most 300 paragraphs. It returns the first
        /// index that lies in a table, has visible text once control characters (form feed, line
        /// break, tab, cell mark) are removed, or holds an inline shape. A COM error returns that
        /// index. If nothing qualifies within 300 it returns the total; an empty document gives 0.
        /// </summary>
        public static int LastContentParagraphIndex(Word.Document doc)
        {
            if (doc == null) return 0;
            int total = doc.Paragraphs.Count;
            // Skip trailing empty page-break / section-end paragraphs (long memos).
            for (int i = total, skipped = 0; i >= 1 && skipped < 300; i--, skipped++)
            {
                try
                {
                    Word.Paragraph p = doc.Paragraphs[i];
                    if (p.Range.Tables.Count > 0) return i; // use table as anchor
                    string raw = (p.Range.Text ?? "").Replace("\r", "").Replace("\n", "")
                        .Replace("\u0007", "").Replace("\f", "").Replace("\u000B", "")
                        .Replace("\t", "").Trim();
                    if (raw.Length > 0) return i;
                    if (p.Range.InlineShapes.Count > 0) return i; // image/graphic
                }
                catch { return i; }
            }
            return total;
        }

        /// <summary>
        /// Checks window + 1 paragraphs ending at the last content paragraph; with last = 50 and
        /// window 30 that is paragraphs 50 down to 20. Lines over 80 characters are skipped. Table
        /// paragraphs are not excluded, so text in a signature table counts too.
        /// </summary>
        public static bool HasRawSignatureCueNearEnd(Word.Document doc, int window = 30)
        {
            if (doc == null) return false;
            try
            {
                int last = LastContentParagraphIndex(doc);
                // When the document is empty, last is 0, the loop bound is 1, and no paragraph is
                // read.
                for (int i = last; i >= Math.Max(1, last - window); i--)
                {
                    Word.Paragraph p = doc.Paragraphs[i];
                    string raw = (p.Range.Text ?? "").Replace("\r", "").Replace("\u0007", "").Trim();
                    if (raw.Length == 0 || raw.Length > 80) continue;
                    string ru = ConvertToUnsigned(raw).ToUpperInvariant().Trim();

                    if (StrongSignatureLine.IsMatch(ru)) return true;

                    foreach (string title in SignerTitleLines)
                        if (ru == title) return true;

                    // "Người lập", "Người duyệt", "Phê duyệt", "Ý kiến của ..."
                    if (IsMultiSignerRoleLine(raw)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Two routes to true. The first is the last table, if it starts past 35% of the document
        /// and holds both a recipient cue and a signer cue. The second is one of the last twelve
        /// content paragraphs outside tables being a short recipient or signer line.
        /// </summary>
        public static bool IsDocEndingWithSignatureBlock(Word.Document doc)
        {
            if (doc == null || doc.Paragraphs.Count == 0) return false;

            try
            {
                if (doc.Tables.Count > 0)
                {
                    Word.Table lastTable = doc.Tables[doc.Tables.Count];
                    if (lastTable.Range.Start > doc.Content.End * 0.35)
                    {
                        string ru = ConvertToUnsigned(lastTable.Range.Text).ToUpperInvariant();
                        bool hasNoiNhan = ru.Contains("NOI NHAN") || ru.Contains("LUU: VT") || ru.Contains("LUU VT");
                        bool isSigTable = ru.Contains("CHU TICH") || ru.Contains("GIAM DOC") ||
                                          ru.Contains("BO TRUONG") || ru.Contains("CUC TRUONG") ||
                                          ru.Contains("BI THU") || ru.Contains("TM.") ||
                                          ru.Contains("KT.") || ru.Contains("TL.") ||
                                          ru.Contains("CHINH UY") || ru.Contains("CHI HUY TRUONG") ||
                                          ru.Contains("NGUOI KY");
                        if (hasNoiNhan && isSigTable)
                            return true;
                    }
                }

                // RAW: check last 12 effective paragraphs, skipping empty trailing paragraphs
                int cursor = LastContentParagraphIndex(doc);
                // Capping at cursor keeps the loop from going below index 1; with cursor 8 it
                // reads paragraphs 8 down to 1.
                int maxLines = Math.Min(cursor, 12);
                for (int i = cursor; i >= cursor - maxLines + 1; i--)
                {
                    Word.Paragraph p = doc.Paragraphs[i];
                    if (p.Range.Tables.Count > 0) continue;
                    string txt = (p.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\u0007", "").Trim();
                    if (txt.Length == 0) continue;

                    string ru = ConvertToUnsigned(txt).ToUpperInvariant();
                    // Lines of 60 characters or more and lines that belong to the closing article
                    // ("Điều …", or containing the responsibility or enforcement phrases) are
                    // never taken as signature lines, even if they mention a title.
                    if (ru.Length > 0 && ru.Length < 60 && !ru.StartsWith("DIEU ") &&
                        !ru.Contains("CHIU TRACH NHIEM") && !ru.Contains("THI HANH"))
                    {
                        bool match = ru.StartsWith("NOI NHAN") || ru.StartsWith("- LUU:") ||
                                     ru.StartsWith("LUU: VT") || ru.StartsWith("TM.") ||
                                     ru.StartsWith("KT.") || ru.StartsWith("TL.") ||
                                     ru.StartsWith("TUQ.") || ru == "CHU TICH" || ru == "GIAM DOC" ||
                                     ru == "BO TRUONG" || ru == "CUC TRUONG" || ru == "BI THU" ||
                                     ru == "PHO BI THU" || ru == "PHO CHU TICH" || ru == "PHO GIAM DOC" ||
                                     ru == "CHINH UY" || ru == "CHI HUY TRUONG";
                        if (match) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Used by IsMultiSignerTable to read the role heading of a cell from its first non-blank
        /// line; blank or null text gives "".
        /// </summary>
        private static string FirstNonEmptyLine(string cellText)
        {
            foreach (var ln in (cellText ?? "").Split(new[] { '\r', '\n', '\u0007', '\u000B' },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                string t = ln.Trim();
                if (t.Length > 0) return t;
            }
            return "";
        }

        /// <summary>
        /// Single-paragraph cover / meeting-minute role lines that belong as
        /// centered bold paragraphs (NOT as 4-column signature tables).
        /// </summary>
        public static bool IsMultiSignerRoleLine(string text)
        {
            // True when the whole line, unsigned and upper-cased, is one of the role headings,
            // with an optional trailing colon. "Người lập biểu:" becomes "NGUOI LAP BIEU:" and
            // matches; "Bên A" matches "BEN [A-D]". Text over 90 characters gives false.
            string raw = (text ?? "").Trim();
            if (raw.Length == 0 || raw.Length > 90) return false;
            string ru = ConvertToUnsigned(raw).ToUpperInvariant().Trim();
            return MultiSignerRoleLine.IsMatch(ru);
        }

        /// <summary>
        /// Anchored at both ends, with ASCII A–Z classes, so it only works on text already passed
        /// through ConvertToUnsigned and ToUpperInvariant.
        /// </summary>
        private static readonly Regex MultiSignerRoleLine = new Regex(
            @"^(THU KY|CHU TOA|CHU TRI|NGUOI GHI BIEN BAN|NGUOI LAP BIEN BAN|" +
            @"NGUOI LAP(?: [A-Z ]{2,40})?|NGUOI DE NGHI|NGUOI DUYET|NGUOI KIEM TRA|" +
            @"Y KIEN(?: CUA)? [A-Z ,.]{2,60}|PHE DUYET(?: CUA [A-Z ,.]{2,60})?|" +
            @"THU TRUONG(?: DON VI| CO QUAN)?|KE TOAN TRUONG|" +
            @"NGUOI BAN GIAO|NGUOI NHAN BAN GIAO|NGUOI NHAN|" +
            @"BEN GIAO|BEN NHAN|BEN [A-D]|" +
            @"DAI DIEN [A-Z ,.]{2,60}|XAC NHAN CUA [A-Z ,.()]{2,80}|" +
            @"THANH VIEN|TO TRUONG|NGUOI LAM DON)\s*:?$",
            RegexOptions.Compiled);

        // 3+ spaces or tab = column separator between signer columns
        private static readonly Regex SignerColumnGap = new Regex(@"\s*\t\s*|[ \u00A0]{3,}", RegexOptions.Compiled);

        /// <summary>
        /// Removes paragraph marks, cell marks and manual line breaks, then splits on a tab (with
        /// any spaces around it) or on three or more spaces or no-break spaces. "THƯ KÝ\t\tCHỦ TỌA"
        /// gives two columns, because one match takes both tabs. Blank input gives an empty array,
        /// which callers treat as a blank line.
        /// </summary>
        private static string[] SplitSignerColumns(string raw)
        {
            string t = (raw ?? "").Replace("\r", "").Replace("\u0007", "").Replace("\u000B", "").Trim();
            if (t.Length == 0) return new string[0];
            return SignerColumnGap.Split(t);
        }

        /// <summary>
        /// Raw multi-column signer rows (text separated by tabs) at the document
        /// tail → 1×N table (Times New Roman 13–14 pt, centered, bold caps).
        /// </summary>
        public static bool ConvertRawMultiSignerLines(Word.Document doc, ProfileModel profile = null)
        {
            // Builds a borderless 1×N table from tab-separated signer rows at the end of the
            // document, returning false and changing nothing when the rows do not line up.
            if (doc == null) return false;

            int last = LastContentParagraphIndex(doc);
            int first = 0;
            int cellCount = 0;

            // Looks back over at most nine paragraphs and stops at a table. It takes the row
            // nearest the end that has 2–4 columns, all upper case (at least four letters each)
            // and at least one role heading.
            for (int i = last; i >= Math.Max(1, last - 8); i--)
            {
                Word.Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) break;
                string[] cols = SplitSignerColumns(p.Range.Text);
                if (cols.Length < 2 || cols.Length > 4) continue;

                bool hasRole = false;
                bool allUpper = true;
                foreach (string col in cols)
                {
                    if (IsMultiSignerRoleLine(col)) hasRole = true;
                    if (!IsAllUpperText(col)) allUpper = false;
                }
                if (!hasRole || !allUpper) continue;
                first = i;
                cellCount = cols.Length;
                break;
            }
            if (first == 0) return false;

            var columnLines = new System.Collections.Generic.List<string>[cellCount];
            for (int c = 0; c < cellCount; c++) columnLines[c] = new System.Collections.Generic.List<string>();
            // Every non-empty line from the role row to the end must split into exactly cellCount
            // columns. Because this check runs before any deletion, the document is left untouched
            // on mismatch. A blank line stays in every column as signing space.
            for (int i = first; i <= last; i++)
            {
                string[] cells = SplitSignerColumns(doc.Paragraphs[i].Range.Text);
                if (cells.Length == 0) { foreach (var lines in columnLines) lines.Add(""); continue; }
                if (cells.Length != cellCount) return false;
                for (int c = 0; c < cellCount; c++) columnLines[c].Add(cells[c]);
            }

            // The first paragraph's range is duplicated so it stays usable; later paragraphs are
            // deleted from the end backwards so the indexes not yet visited keep pointing at the
            // same paragraphs.
            Word.Range rng = doc.Paragraphs[first].Range.Duplicate;
            for (int i = last; i > first; i--) doc.Paragraphs[i].Range.Delete();
            // The role row becomes three empty paragraphs and the table is added at the start of
            // the second one, so it sits between empty paragraphs instead of against the text
            // around it.
            rng.Text = "\r\r\r";
            int start = rng.Start + 1;
            MelleRix.WordEngine.Interop.ComReleaser.Release(ref rng);

            var tbls = doc.Tables;
            var doc0 = doc;
            var r2 = doc0.Range(start, start);
            var tbl = tbls.Add(r2, 1, cellCount);
            tbl.Borders.Enable = 0;
            // Each column's lines become separate paragraphs in its cell; blank source rows become
            // empty paragraphs, keeping the signing space.
            for (int c = 0; c < cellCount; c++)
                tbl.Cell(1, c + 1).Range.Text = string.Join("\r", columnLines[c]);
            // Keeping the single row from breaking across pages holds every signer column on one
            // page.
            try { tbl.Rows.AllowBreakAcrossPages = 0; } catch { }
            FormatMultiSignerTable(tbl, profile);
            return true;
        }

        /// <summary>
        /// A multi-signer table has at most four rows, no national header or "Nơi nhận" text, and
        /// at least two first-row cells whose first non-blank line is a role heading. All cells of
        /// the range are visited and filtered by RowIndex.
        /// </summary>
        public static bool IsMultiSignerTable(Word.Table tbl)
        {
            if (tbl == null) return false;
            try
            {
                if (tbl.Rows.Count > 4) return false;
                string ru = ConvertToUnsigned(tbl.Range.Text ?? "").ToUpperInvariant();
                if (ru.Contains("CONG HOA XA HOI") || ru.Contains("DOC LAP - TU DO") ||
                    ru.Contains("NOI NHAN")) return false;

                int roleCells = 0;
                foreach (Word.Cell cell in tbl.Range.Cells)
                {
                    if (cell.RowIndex != 1) continue;
                    if (IsMultiSignerRoleLine(FirstNonEmptyLine(cell.Range.Text))) roleCells++;
                }
                return roleCells >= 2;
            }
            catch { return false; }
        }

        /// <summary>
        /// Scans tables from the last one back. Tables come in document order, so once one starts
        /// inside the first 30% of a long document, every earlier one does too, and the loop stops
        /// there.
        /// </summary>
        public static Word.Table FindMultiSignerTable(Word.Document doc)
        {
            if (doc == null || doc.Tables.Count == 0) return null;
            try
            {
                int total = doc.Content.End;
                for (int t = doc.Tables.Count; t >= 1; t--)
                {
                    Word.Table tbl = doc.Tables[t];
                    if (total > 2000 && tbl.Range.Start < total * 0.3) break;
                    if (IsMultiSignerTable(tbl)) return tbl;
                }
            }
            catch { }
            return null;
        }

        public static void FormatMultiSignerTable(Word.Table tbl, ProfileModel profile = null)
        {
            if (tbl == null) return;
            // 14 pt is the default; the profile's signer-authority size replaces it only between
            // 12 and 15 pt, so 13 is used while 16 falls back to 14.
            float fontSize = 14f;
            try
            {
                var style = profile?.GetComponentStyle(SemanticRole.SignAuthority);
                if (style != null && style.SizePt >= 12f && style.SizePt <= 15f)
                    fontSize = style.SizePt;
            }
            catch { }

            var vi = new CultureInfo("vi-VN");
            try
            {
                // Every paragraph gets the same base: Times New Roman, black, centred, no indents
                // or spacing, single line spacing and no list numbering. Its text then decides
                // bold and italic.
                foreach (Word.Cell cell in tbl.Range.Cells)
                {
                    foreach (Word.Paragraph p in cell.Range.Paragraphs)
                    {
                        try
                        {
                            string text = p.Range.Text ?? "";
                            string raw = text.Replace("\r", "").Replace("\u0007", "")
                                             .Replace("\n", "").Trim();

                            p.Range.Font.Name = "Times New Roman";
                            p.Range.Font.Size = fontSize;
                            p.Range.Font.ColorIndex = Word.WdColorIndex.wdBlack;
                            p.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                            p.Format.FirstLineIndent = 0f;
                            p.Format.LeftIndent = 0f;
                            p.Format.RightIndent = 0f;
                            p.Format.SpaceBefore = 0f;
                            p.Format.SpaceAfter = 0f;
                            p.Format.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;

                            try
                            {
                                var lf = p.Range.ListFormat;
                                object none = Word.WdNumberType.wdNumberParagraph;
                                lf.RemoveNumbers(ref none);
                            }
                            catch { }

                            if (raw.Length == 0) continue;

                            if (IsMultiSignerRoleLine(raw))
                            {
                                string upper = raw.ToUpper(vi);
                                // The upper-case rewrite runs only when the paragraph has no
                                // fields and no leading or trailing spaces, so Start + contentLen
                                // covers exactly the role text. "Thư ký" becomes "THƯ KÝ".
                                int contentLen = text.TrimEnd('\r', '\u0007', '\n').Length;
                                if (upper != raw && p.Range.Fields.Count == 0)
                                {
                                    string strippedRange = text.TrimEnd('\r', '\u0007', '\n');
                                    if (strippedRange.Trim() == raw)
                                    {
                                        var pr = p.Range.Duplicate;
                                        pr.SetRange(p.Range.Start, p.Range.Start + contentLen);
                                        pr.Text = upper;
                                    }
                                }
                                p.Range.Font.Bold = -1;
                                p.Range.Font.Italic = 0;
                            }
                            else if (raw.StartsWith("(") && raw.EndsWith(")"))
                            {
                                // e.g. "(ký và ghi rõ họ tên)" — keep centered italic regular
                                p.Range.Font.Bold = 0;
                                p.Range.Font.Italic = -1;
                            }
                            else
                            {
                                p.Range.Font.Bold = -1;
                                p.Range.Font.Italic = 0;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Put "./." immediately before the signature block.
        ///
        /// Stand-alone "./." paragraphs after the table are removed; the mark is
        /// appended to the last body paragraph before the table unless that
        /// paragraph already ends with it or belongs to the recipient/signature block.
        /// </summary>
        public static void PlaceEndMarkBeforeSignature(Word.Document doc, Word.Table sigTable)
        {
            // Works in two passes, and the order matters: deleting paragraphs after the table
            // leaves tblStart valid for the second pass, which edits text before the table.
            if (doc == null || sigTable == null) return;
            try
            {
                int tblStart = sigTable.Range.Start;
                int tblEnd = sigTable.Range.End;

                // Remove stand-alone ./. paragraphs AFTER the table.
                for (int i = doc.Paragraphs.Count; i >= 1; i--)
                {
                    var p = doc.Paragraphs[i];
                    // Stops at the first paragraph that starts before the table ends, so only
                    // paragraphs after the table are removed; paragraphs inside later tables are
                    // skipped.
                    if (p.Range.Start < tblEnd) break;
                    if (p.Range.Tables.Count > 0) continue;
                    string raw = (p.Range.Text ?? "").Replace("\r", "").Replace("\n", "")
                        .Replace("\u0007", "").Trim();
                    if (raw == "./." || raw == "/.")
                    {
                        var pr = p.Range;
                        object miss = System.Reflection.Missing.Value;
                        pr.Delete(ref miss, ref miss);
                    }
                }

                // Existing ./. immediately before the table → leave it.
                var doc0 = doc;
                var r0 = doc0.Range(0, tblStart);
                // Walks back from the paragraph just before the table, skipping blanks. Only the
                // first non-blank paragraph is considered, and a table paragraph ends the search.
                for (int i = r0.Paragraphs.Count; i >= 1; i--)
                {
                    var p = r0.Paragraphs[i];
                    if (p.Range.Tables.Count > 0) break;
                    string text = p.Range.Text ?? "";
                    string cleanText = text.Replace("\r","").Replace("\n","").Replace("\u0007","").TrimEnd();
                    if (cleanText.Trim().Length == 0) continue;

                    if (cleanText.EndsWith("./.") || cleanText.EndsWith("/.")) 
                    {
                        break;
                    }
                    else if (RegexPatterns.RecipientHeader.IsMatch(cleanText.Trim()) ||
                             IsSignatureOrRecipientBlock(cleanText.Trim()))
                    {
                        break;
                    }
                    else
                    {
                        // The mark is placed right after the last visible character, ahead of
                        // trailing spaces and the paragraph mark. A line ending in "." gets "/.",
                        // so "…kể từ ngày ký." becomes "…kể từ ngày ký./."; other lines get "./.".
                        int pos = p.Range.Start + text.TrimEnd('\r','\n','\u0007').TrimEnd().Length;
                        var pr = doc0.Range(pos, pos);
                        pr.InsertAfter(cleanText.EndsWith(".") ? "/." : "./.");
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tìm bảng chữ ký có sẵn trong tài liệu (duyệt từ bảng cuối):
        /// bảng có ít nhất 2 cột và có mốc chữ ký mạnh (TM./KT./TL., chức danh người ký, Nơi nhận).
        /// </summary>
        public static Word.Table FindExistingSignatureTable(Word.Document doc)
        {
            // Returns the last table that has at least two columns and passes
            // IsLikelySignatureTable, so single-column blocks such as role boxes are never picked;
            // null when none match.
            if (doc == null || doc.Tables.Count == 0) return null;

            for (int t = doc.Tables.Count; t >= 1; t--)
            {
                Word.Table table = doc.Tables[t];

                if (HasAtLeastTwoColumns(table) && IsLikelySignatureTable(doc, table))
                {
                    return table;
                }
            }
            return null;
        }

        public static bool ConvertRawSignatureToTable(Word.Document doc, RulePackType rulePack, ProfileModel profile = null)
        {
            // Needs at least five paragraphs and is skipped for documents attached to a decision,
            // whose signature belongs to the main decision.
            if (doc == null || doc.Paragraphs.Count < 5) return false;

            if (IsDocumentAttachedToDecision(doc))
            {
                return false;
            }

            // Scan up to 12 effective content paragraph from the end,
            // skipping empty trailing marks or page-breaks (important for long memos).
            int lastParaIndex = LastContentParagraphIndex(doc);
            // Scans forward over at most 13 paragraphs ending at the last content paragraph.
            int searchStartIdx = Math.Max(1, lastParaIndex - 12);
            
            string recipientStr = "";
            string signerStr = "";
            
            int firstSignatureIdx = 0;
            int lastSignatureIdx = 0;
            
            System.Collections.Generic.List<int> rawSignatureIndices = new System.Collections.Generic.List<int>();
            bool inSignatureBlock = false;

            // The block starts at the first line with a strong anchor that is not an article line
            // or a "Kính gửi" or direct-recipient line. After that every non-blank non-table line
            // joins it, until a line over 120 characters ends it.
            for (int i = searchStartIdx; i <= lastParaIndex; i++)
            {
                Word.Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) continue;

                string raw = (p.Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\u0007", "");
                string t = raw.Trim();
                if (t.Length == 0) continue;
                if (t.Length > 120) 
                {
                    if (inSignatureBlock) break;
                    else continue;
                }

                string unsigned = ConvertToUnsigned(t).ToUpperInvariant();
                bool isExclude = unsigned.StartsWith("DIEU ") || unsigned.Contains("CHIU TRACH NHIEM") || unsigned.Contains("THI HANH");
                bool isStartSignatureBlock = unsigned.StartsWith("KINH GUI") || RegexPatterns.DirectRecipient.IsMatch(t);

                bool isSignatureLine = !isExclude && !isStartSignatureBlock && HasStrongSignatureAnchor(t);

                if (isSignatureLine || inSignatureBlock)
                {
                    inSignatureBlock = true;
                    if (firstSignatureIdx == 0) firstSignatureIdx = i;
                    lastSignatureIdx = i;

                    // A signature line holding an image or other visual content aborts the
                    // conversion before anything is deleted.
                    if (HeaderRebuilder.HasVisualContent(doc, p.Range))
                    {
                        return false;
                    }
                    rawSignatureIndices.Add(i);

                    // A leading tab, three leading spaces or right alignment mark a lone field as
                    // belonging to the signer column.
                    bool startsWithTab = raw.StartsWith("\t") || raw.StartsWith("   ") || 
                                         p.Format.Alignment == Word.WdParagraphAlignment.wdAlignParagraphRight;

                    // Split by tabs first. If there are no tabs, split by 4+ consecutive spaces.
                    string cleanRaw = raw.Trim();
                    // Gaps of two or three spaces between words collapse to one, so only tabs or
                    // four or more whitespace characters split columns. "Nơi nhận:\t\tTM. ỦY BAN
                    // NHÂN DÂN" gives two fields, while a plain "Như  trên" stays one field.
                    cleanRaw = Regex.Replace(cleanRaw, @"(?<=\S) {2,3}(?=\S)", " ");
                    string[] splitTabs = Regex.Split(cleanRaw, @"\t+|\s{4,}");
                    System.Collections.Generic.List<string> cols = new System.Collections.Generic.List<string>();
                    foreach (var s in splitTabs)
                    {
                        if (!string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(s.Trim()))
                        {
                            cols.Add(s.Trim());
                        }
                    }

                    // Join a lone bullet column with the text that follows it
                    if (cols.Count >= 2)
                    {
                        // "-\tNhư trên;\tCHỦ TỊCH" splits into "-", "Như trên;", "CHỦ TỊCH"; the
                        // lone bullet is merged, leaving "- Như trên;" and "CHỦ TỊCH".
                        if (cols[0] == "-" || cols[0] == "+" || cols[0] == "*" || cols[0] == "–" || cols[0] == "—")
                        {
                            cols[1] = cols[0] + " " + cols[1];
                            cols.RemoveAt(0);
                        }
                    }

                    string[] fields = cols.ToArray();
                    string rCol = "";
                    string sCol = "";

                    // With two or more fields the first is the recipient column and the rest,
                    // joined by spaces, is the signer column.
                    if (fields.Length >= 2)
                    {
                        rCol = fields[0];
                        sCol = string.Join(" ", fields, 1, fields.Length - 1);
                    }
                    else if (fields.Length == 1)
                    {
                        // A single field is classified in three steps. Recipient cues send it to
                        // recipients, and authority or title cues or a tab indent send it to the
                        // signer. Otherwise five words or fewer without a leading dash go to the
                        // signer; a three-word name goes to the signer, a seven-word line to
                        // recipients.
                        string f = fields[0];
                        string fUnsigned = ConvertToUnsigned(f).ToUpperInvariant();
                        if (fUnsigned.Contains("NOI NHAN") || f.StartsWith("-") || f.StartsWith("+") || IsFilingLine(f) || fUnsigned.Contains("NHU TREN") || fUnsigned.Contains("NHU THANH PHAN"))
                        {
                            rCol = f;
                        }
                        else if (fUnsigned.Contains("TM.") || fUnsigned.Contains("KT.") || fUnsigned.Contains("TL.") || fUnsigned.Contains("TUQ.") || fUnsigned.Contains("CHU TICH") || fUnsigned.Contains("BI THU") || fUnsigned.Contains("GIAM DOC") || startsWithTab)
                        {
                            sCol = f;
                        }
                        else
                        {
                            int words = f.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
                            if (words <= 5 && !f.StartsWith("-"))
                            {
                                sCol = f;
                            }
                            else
                            {
                                rCol = f;
                            }
                        }
                    }

                    // Recipient items that landed in the signer column move back to the recipient column.
                    if (!string.IsNullOrEmpty(sCol))
                    {
                        string sUnsigned = ConvertToUnsigned(sCol).ToUpperInvariant();
                        if (IsFilingLine(sCol) || sUnsigned.Contains("LUU:") ||
                            sUnsigned.Contains("NHU TREN") || sUnsigned.Contains("NHU THANH PHAN") ||
                            sUnsigned.Contains("NOI NHAN") || sCol.StartsWith("-") || sCol.StartsWith("+"))
                        {
                            if (string.IsNullOrEmpty(rCol)) rCol = sCol;
                            else                            rCol = rCol + " " + sCol;
                            sCol = "";
                        }
                    }

                    if (!string.IsNullOrEmpty(sCol))
                    {
                        // The lowercase test is needed because ToUpperInvariant keeps the
                        // diacritics and gives "NƠI NHẬN", not "NOI NHAN". The label is dropped
                        // from the signer text and becomes a heading in the recipient column,
                        // unless one is already there.
                        if (sCol.ToUpperInvariant().Contains("NOI NHAN") || sCol.ToLowerInvariant().Contains("nơi nhận"))
                        {
                            sCol = Regex.Replace(sCol, @"(?i)nơi\s*nhận\s*:?\s*", "").Trim();
                            if (!recipientStr.ToLowerInvariant().Contains("nơi nhận") && !rCol.ToLowerInvariant().Contains("nơi nhận"))
                            {
                                rCol = !string.IsNullOrEmpty(rCol) ? "Nơi nhận:\r\n" + rCol : "Nơi nhận:";
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(rCol))
                    {
                        if (recipientStr.Length > 0) recipientStr += "\r\n";
                        recipientStr += rCol;
                    }
                    if (!string.IsNullOrEmpty(sCol))
                    {
                        if (signerStr.Length > 0) signerStr += "\r\n";
                        signerStr += sCol;
                    }
                }
            }

            // Counts non-blank paragraphs, including table text, between the block and the last
            // content paragraph; more than two means the block is not the document's tail and
            // nothing is converted.
            int extraPara = 0;
            for (int i = lastSignatureIdx + 1; i <= lastParaIndex; i++)
            {
                try
                {
                    string t = (doc.Paragraphs[i].Range.Text ?? "").Replace("\r", "").Replace("\n", "").Replace("\u0007", "").Trim();
                    if (t.Length > 0) extraPara++;
                }
                catch { }
            }

            if (firstSignatureIdx == 0 || lastSignatureIdx == 0 || extraPara > 2)
            {
                return false;
            }

            // Clear scraped paragraphs to build table
            var r = doc.Paragraphs[firstSignatureIdx].Range.Duplicate;
            foreach (int idx in rawSignatureIndices.OrderByDescending(x => x))
            {
                if (idx != firstSignatureIdx)
                {
                    Word.Range pr = doc.Paragraphs[idx].Range;
                    if (pr.Tables.Count == 0)
                    {
                        object miss = System.Reflection.Missing.Value;
                        pr.Delete(ref miss, ref miss);
                    }
                }
            }
            // Same placement as in ConvertRawMultiSignerLines: three empty paragraphs, with the
            // table going into the middle one.
            r.Text = "\r\r\r";
            int insertPos = r.Start + 1;
            MelleRix.WordEngine.Interop.ComReleaser.Release(ref r);

            var tables = doc.Tables;
            var doc0 = doc;
            var range = doc0.Range(insertPos, insertPos);
            var tbl = tables.Add(range, 1, 2);

            tbl.Borders.Enable = 0;

            // With no recipient text found, a heading, a "Như trên" item and a filing line are
            // written; youth-union rule packs use the "Lưu VP." form.
            if (string.IsNullOrEmpty(recipientStr))
            {
                // Default "Lưu: VT." (đoàn thể: "Lưu VP.")
                recipientStr = RulePackTraits.IsYouthUnion(rulePack)
                    ? "Nơi nhận:\r\n- Như trên;\r\n- Lưu VP."
                    : "Nơi nhận:\r\n- Như trên;\r\n- Lưu: VT.";
            }

            // With no signer text, a rule-pack default is written: authority, title, four blank
            // lines and a default name, which IsPlaceholderSignatureText recognises later.
            if (string.IsNullOrEmpty(signerStr))
            {
                if (rulePack == RulePackType.HD05_VPTW) signerStr = "T/M BAN CHẤP HÀNH\r\nBÍ THƯ\r\n\r\n\r\n\r\nNguyễn Văn A";
                else if (RulePackTraits.IsYouthUnion(rulePack)) signerStr = "TM. BAN THƯỜNG VỤ\r\nBÍ THƯ\r\n\r\n\r\n\r\nNguyễn Văn A";
                else signerStr = "TM. ỦY BAN NHÂN DÂN\r\nCHỦ TỊCH\r\n\r\n\r\n\r\nTrần Văn B";
            }

            tbl.Cell(1, 1).Range.Text = recipientStr;
            tbl.Cell(1, 2).Range.Text = signerStr;

            FormatExistingSignatureTable(tbl, rulePack, profile);
            return true;
        }

        /// <summary>
        /// Returns the 0-based index where the signature footer starts: the last non-blank line, or
        /// -1 if every line is blank. A different result comes only when ranks are used and the
        /// footer is a standalone sign-position line followed by a rank line.
        /// </summary>
        internal static int FindSignatureFooterStart(string[] lines, bool usesRank)
        {
            int endIdx = lines.Length - 1;
            while (endIdx >= 0 && string.IsNullOrWhiteSpace(lines[endIdx])) endIdx--;
            if (!usesRank || endIdx < 1 || !RegexPatterns.MilitaryRank.IsMatch(lines[endIdx].Trim())) return endIdx;

            int signIdx = endIdx - 1;
            while (signIdx >= 0 && string.IsNullOrWhiteSpace(lines[signIdx])) signIdx--;
            if (signIdx < 2 || !RegexPatterns.IsStandaloneSignPosition(lines[signIdx].Trim())) return endIdx;

            int authIdx = signIdx - 1;
            while (authIdx >= 0 && string.IsNullOrWhiteSpace(lines[authIdx])) authIdx--;
            if (authIdx < 0 || authIdx == signIdx - 1) return endIdx;

            for (int i = 0; i <= authIdx; i++)
            {
                if (RegexPatterns.SignAuthority.IsMatch((lines[i] ?? "").Trim())) return signIdx;
            }

            return endIdx;
        }

        /// <summary>
        /// Reads each cell paragraph without marks, spaces or tabs and returns the 1-based
        /// paragraph number, so an all-blank cell yields 0.
        /// </summary>
        private static int FindSignatureFooterStart(Word.Cell cell, bool usesRank)
        {
            string[] lines = new string[cell.Range.Paragraphs.Count];
            for (int i = 0; i < lines.Length; i++)
                lines[i] = (cell.Range.Paragraphs[i + 1].Range.Text ?? "").Trim('\r', '\u0007', ' ', '\t');
            return FindSignatureFooterStart(lines, usesRank) + 1;
        }

        /// <summary>
        /// Removes trailing blank paragraphs from a cell by deleting from the last text paragraph's
        /// mark up to, but not including, the end-of-cell mark. Cell paragraphs "CHỦ TỊCH", "", ""
        /// therefore end as one paragraph. Nothing happens if no paragraph is blank or all are.
        /// </summary>
        private static void TrimTrailingBlankParagraphs(Word.Cell cell)
        {
            Word.Paragraphs paragraphs = cell.Range.Paragraphs;
            int count = paragraphs.Count;
            while (count > 0 &&
                   (paragraphs[count].Range.Text ?? "")
                       .Trim(' ', '\t', '\r', '\u0007', '\u00A0').Length == 0)
            {
                count--;
            }

            if (count == 0 || count == paragraphs.Count) return;
            int deleteStart = paragraphs[count].Range.End - 1;
            int cellTextEnd = cell.Range.End - 1;
            if (cellTextEnd > deleteStart)
            {
                var deleteRange = cell.Range.Document.Range(deleteStart, cellTextEnd);
                object missing = System.Reflection.Missing.Value;
                deleteRange.Delete(ref missing, ref missing);
            }
        }

        public static void FormatExistingSignatureTable(Word.Table tbl, RulePackType rulePack, ProfileModel profile = null)
        {
            if (tbl == null) return;

            // Clean up trailing blank paragraphs BEFORE formatting content
            try
            {
                // Blank paragraphs are trimmed first, so the line indexes used later for the name
                // and signing space are not shifted by stray empty lines.
                foreach (Word.Cell dirtyCell in tbl.Range.Cells)
                    TrimTrailingBlankParagraphs(dirtyCell);
            }
            catch { }

            // A table with a logo or signature image is not restyled; only the profile's component
            // formatting is applied, and only when a profile is given.
            if (HeaderRebuilder.HasVisualContent(tbl.Range.Document, tbl.Range))
            {
                // Table with logo/signature image must keep its existing look — only restore
                // missing content (component style), never restyle it.
                if (profile != null)
                    MelleRix.WordEngine.Formatters.SemanticComponentFormatter.Apply(
                        tbl.Range.Document, profile, tbl.Range, false, false);
                return;
            }

            try
            {
                // The layout is fixed: no borders, fixed column widths, no text wrapping, left
                // aligned, rows kept whole, and the block kept with the next paragraph.
                tbl.Borders.Enable = 0;
                tbl.AutoFitBehavior(Word.WdAutoFitBehavior.wdAutoFitFixed);
                tbl.Rows.WrapAroundText = 0;
                tbl.Rows.LeftIndent = 0f;
                tbl.Rows.Alignment = Word.WdRowAlignment.wdAlignRowLeft;
                tbl.Rows.AllowBreakAcrossPages = 0;
                tbl.Range.ParagraphFormat.KeepWithNext = -1;

                tbl.LeftPadding = 0f;
                tbl.RightPadding = 0f;
                tbl.TopPadding = 0f;
                tbl.BottomPadding = 0f;

                for (int r = 1; r <= tbl.Rows.Count; r++)
                {
                    Word.Row row = tbl.Rows[r];
                    row.Borders.Enable = 0;
                    for (int c = 1; c <= row.Cells.Count; c++)
                    {
                        Word.Cell cell = row.Cells[c];
                        cell.Borders.Enable = 0;
                        cell.LeftPadding = 0f;
                        cell.RightPadding = 0f;
                        foreach (Word.Paragraph p in cell.Range.Paragraphs)
                        {
                            try
                            {
                                p.Borders[Word.WdBorderType.wdBorderBottom].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                                p.Borders[Word.WdBorderType.wdBorderTop].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                                p.Borders[Word.WdBorderType.wdBorderLeft].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                                p.Borders[Word.WdBorderType.wdBorderRight].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                            }
                            catch { }
                        }
                    }
                }

                // usesRank comes from a single rule pack and drives font sizes and bold, while
                // usesRankContent below comes from RulePackTraits and drives footer detection and
                // name casing.
                bool usesRank = rulePack == RulePackType.HD05_VPTW;
                bool isYouthUnion = RulePackTraits.IsYouthUnion(rulePack);

                float totalW = 0;
                try
                {
                    totalW = tbl.Range.Document.PageSetup.PageWidth
                           - tbl.Range.Document.PageSetup.LeftMargin
                           - tbl.Range.Document.PageSetup.RightMargin;
                }
                catch { }
                // A text width outside 140–200 mm, or 0 because PageSetup could not be read, falls
                // back to 165 mm; an A4 page with 30 mm and 15 mm margins gives exactly 165 mm.
                if (totalW < UnitConverter.MmToPt(140f) || totalW > UnitConverter.MmToPt(200f))
                {
                    totalW = UnitConverter.MmToPt(165f); // A4 fallback
                }

                // The recipient column is fixed at 75 mm and the signer column gets the rest, at
                // least 85 mm. A 165 mm width gives 75 + 90, while a 150 mm width gives 75 + 85 =
                // 160 mm, wider than the text area.
                float col1W = UnitConverter.MmToPt(75f);
                float col2W = totalW - col1W;
                if (col2W < UnitConverter.MmToPt(85f))
                {
                    col2W = UnitConverter.MmToPt(85f);
                }

                tbl.PreferredWidthType = Word.WdPreferredWidthType.wdPreferredWidthPoints;
                tbl.PreferredWidth = col1W + col2W;

                try { tbl.Columns[1].Width = col1W; } catch { }
                try { tbl.Columns[2].Width = col2W; } catch { }

                // Đặt rõ độ rộng từng row/cell để Word không tự co giãn
                for (int r = 1; r <= tbl.Rows.Count; r++)
                {
                    try
                    {
                        if (tbl.Rows[r].Cells.Count >= 2)
                        {
                            tbl.Rows[r].Cells[1].LeftPadding = 0f;
                            tbl.Rows[r].Cells[1].RightPadding = 0f;
                            tbl.Rows[r].Cells[2].LeftPadding = 0f;
                            tbl.Rows[r].Cells[2].RightPadding = 0f;
                            tbl.Rows[r].Cells[1].Width = col1W;
                            tbl.Rows[r].Cells[2].Width = col2W;
                        }
                    }
                    catch { }
                }

                // The first cell of every row is formatted as the recipient column: left aligned,
                // with AllCaps and SmallCaps turned off before NormalizeRecipientParagraph
                // rewrites the text, so the rewritten sentence case shows as typed.
                for (int r = 1; r <= tbl.Rows.Count; r++)
                {
                    try
                    {
                        if (tbl.Rows[r].Cells.Count < 1) continue;
                        Word.Cell cell1 = tbl.Rows[r].Cells[1];
                        cell1.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                        cell1.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                        cell1.Range.ParagraphFormat.SpaceBefore = 0f;
                        cell1.Range.ParagraphFormat.SpaceAfter = 0f;
                        cell1.Range.ParagraphFormat.FirstLineIndent = 0f;
                        cell1.Range.ParagraphFormat.LeftIndent = 0f;
                        cell1.Range.ParagraphFormat.RightIndent = 0f;
                        cell1.Range.Font.Name = "Times New Roman";

                        // The count is taken before normalising; NormalizeRecipientParagraph
                        // splits and joins on manual line breaks only, so the paragraph count does
                        // not change inside the loop.
                        int cellParaCount = cell1.Range.Paragraphs.Count;
                        for (int cp = 1; cp <= cellParaCount; cp++)
                        {
                            Word.Paragraph cpara = cell1.Range.Paragraphs[cp];
                            cpara.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                            cpara.Format.FirstLineIndent = 0f;
                            cpara.Format.LeftIndent = 0f;
                            cpara.Format.RightIndent = 0f;
                            cpara.Format.SpaceBefore = 0f;
                            cpara.Format.SpaceAfter = 0f;
                            cpara.Range.Font.Name = "Times New Roman";

                            try
                            {
                                cpara.Range.Font.AllCaps = 0;
                                cpara.Range.Font.SmallCaps = 0;
                            }
                            catch { }

                            NormalizeRecipientParagraph(cpara);

                            string raw = (cpara.Range.Text ?? "").Replace("\r", "").Replace("\u0007", "").Trim();
                            string ru = ConvertToUnsigned(raw).ToUpperInvariant();

                            // Tested after normalising, so an upper-case heading has already
                            // become "Nơi nhận:". Rank packs use 14 pt bold, underlined and
                            // upright; youth-union packs 13 pt bold upright; others 12 pt bold
                            // italic. Items are 12 pt for rank packs and 11 pt otherwise, all
                            // regular.
                            if (ru.StartsWith("NOI NHAN"))
                            {
                                // Tiêu đề khối "Nơi nhận:" — cỡ chữ theo loại văn bản
                                cpara.Range.Font.Size = usesRank ? 14f : isYouthUnion ? 13f : 12f;
                                cpara.Range.Font.Bold = -1;
                                cpara.Range.Font.Italic = (isYouthUnion || usesRank) ? 0 : -1;
                                cpara.Range.Font.Underline = (Word.WdUnderline)(usesRank ? 1 : 0);
                            }
                            else if (raw.Length > 0)
                            {
                                // Các dòng nơi nhận
                                cpara.Range.Font.Size = usesRank ? 12f : 11f;
                                cpara.Range.Font.Bold = 0;
                                cpara.Range.Font.Italic = 0;
                                cpara.Range.Font.Underline = Word.WdUnderline.wdUnderlineNone;
                            }
                        }
                    }
                    catch { }
                }

                // Only cell (1,2) is formatted as the signer column; second cells in further rows
                // get widths here and, for the last row, the height rule below.
                Word.Cell cell2 = tbl.Cell(1, 2);

                cell2.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                cell2.Range.ParagraphFormat.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                cell2.Range.ParagraphFormat.SpaceBefore = 0f;
                cell2.Range.ParagraphFormat.SpaceAfter = 0f;
                cell2.Range.ParagraphFormat.FirstLineIndent = 0f;
                cell2.Range.ParagraphFormat.LeftIndent = 0f;
                cell2.Range.ParagraphFormat.RightIndent = 0f;
                cell2.Range.Font.Name = "Times New Roman";

                // Xác định dòng bắt đầu chân chữ ký (tên người ký / cấp bậc)
                bool usesRankContent = RulePackTraits.UsesRankBeforeSignerName(rulePack);
                int signerLine = FindSignatureFooterStart(cell2, usesRankContent);
                int totalLines = cell2.Range.Paragraphs.Count;
                int effLastLine = -1;
                for (int i = totalLines; i >= 1; i--)
                {
                    string t = (cell2.Range.Paragraphs[i].Range.Text ?? "").Replace("\r", "").Replace("\u0007", "").Trim();
                    if (t.Length > 0) { effLastLine = i; break; }
                }

                // Xoá dòng trắng nằm giữa dòng chân chữ ký và dòng cuối
                if (signerLine > 0 && signerLine < effLastLine)
                {
                    for (int i = effLastLine - 1; i > signerLine; i--)
                    {
                        Word.Range pr = cell2.Range.Paragraphs[i].Range;
                        try
                        {
                            string t = (pr.Text ?? "").Replace("\r", "").Replace("\u0007", "").Trim();
                            if (string.IsNullOrWhiteSpace(t) && pr.Fields.Count == 0)
                            { object miss = System.Reflection.Missing.Value; pr.Delete(ref miss, ref miss); }
                        }
                        finally { MelleRix.WordEngine.Interop.ComReleaser.Release(ref pr); }
                    }
                    totalLines = cell2.Range.Paragraphs.Count;
                    effLastLine = signerLine + 1;
                }

                // Dòng có chữ cuối cùng phía trên chân chữ ký (chức danh)
                int titleLineIdx = -1;
                if (signerLine > 1)
                {
                    for (int i = signerLine - 1; i >= 1; i--)
                    {
                        string raw = (cell2.Range.Paragraphs[i].Range.Text ?? "").Replace("\r", "").Replace("\u0007", "").Trim();
                        if (raw.Length > 0) { titleLineIdx = i; break; }
                    }
                }

                // Khoảng trống ký tay giữa chức danh và chân chữ ký: giữ 4–5 dòng trắng
                if (titleLineIdx > 0 && effLastLine > titleLineIdx)
                {
                    int actualBlanks = signerLine - 1 - titleLineIdx;
                    if (actualBlanks < 4)
                    {
                        int linesToAdd = 4 - actualBlanks;
                        for (int b = 0; b < linesToAdd; b++)
                        {
                            try { cell2.Range.Paragraphs[titleLineIdx].Range.InsertParagraphAfter(); }
                            catch { }
                        }
                    }
                    else if (actualBlanks > 5)
                    {
                        // Trim excessive blanks down to 4
                        int linesToRemove = actualBlanks - 4;
                        for (int b = 0; b < linesToRemove; b++)
                        {
                            try
                            {
                                // Deletes always hit the paragraph right under the title, which is
                                // blank because titleLineIdx is the last non-empty line above the
                                // footer.
                                Word.Range blankRange = cell2.Range.Paragraphs[titleLineIdx + 1].Range;
                                object miss = System.Reflection.Missing.Value;
                                blankRange.Delete(ref miss, ref miss);
                            }
                            catch { }
                        }
                    }
                    totalLines = cell2.Range.Paragraphs.Count;

                    // Refresh sign line indices after modification
                    signerLine = FindSignatureFooterStart(cell2, usesRankContent);
                    for (int r = totalLines; r >= 1; r--)
                    {
                        string txt = (cell2.Range.Paragraphs[r].Range.Text ?? "").Replace("\r", "").Replace("\u0007", "").Trim();
                        if (txt.Length > 0) { effLastLine = r; break; }
                    }
                }

                for (int r = 1; r <= totalLines; r++)
                {
                    Word.Paragraph p = cell2.Range.Paragraphs[r];

                    // Clear leading whitespace (spaces, tabs)
                    try
                    {
                        // Tab stops are cleared and leading spaces, tabs, no-break spaces and
                        // ideographic spaces are removed one character at a time, at most 30. The
                        // final character is kept so the paragraph mark survives.
                        p.Format.TabStops.ClearAll();
                        int guard = 0;
                        while (p.Range.Characters.Count > 1 && guard++ < 30)
                        {
                            string ch = p.Range.Characters[1].Text;
                            if (ch != " " && ch != "\t" && ch != "\u00A0" && ch != "\u3000")
                                break;
                            Word.Range cr = p.Range.Characters[1];
                            object miss = System.Reflection.Missing.Value;
                            cr.Delete(ref miss, ref miss);
                        }
                    }
                    catch { }

                    // Chuẩn hoá chữ hoa: tên người ký in HOA → Title Case; AllCaps/SmallCaps → chữ HOA thật
                    try
                    {
                        // The last text line is the name line: an all-caps name becomes title case
                        // unless the rule pack puts a rank before the name. Other lines shown
                        // through AllCaps or SmallCaps get real upper-case text, and the flags are
                        // then cleared. Lines with fields are not rewritten.
                        bool isNameLine = (r == effLastLine);
                        bool capCaps = p.Range.Font.AllCaps != 0 || p.Range.Font.SmallCaps != 0;

                        string rawText2 = p.Range.Text ?? "";
                        int effEnd = rawText2.Length;
                        while (effEnd > 0 && (rawText2[effEnd - 1] == '\r' || rawText2[effEnd - 1] == 7)) effEnd--;
                        if (effEnd > 0 && p.Range.Fields.Count == 0)
                        {
                            string raw2 = rawText2.Substring(0, effEnd);
                            string newText = raw2;
                            if (isNameLine && !usesRankContent && IsAllUpperText(raw2))
                            {
                                // Dòng tên in HOA hoàn toàn → Title Case
                                newText = ViCulture.TextInfo.ToTitleCase(raw2.ToLower(ViCulture));
                            }
                            else if (!isNameLine && capCaps)
                            {
                                // Dòng hiển thị bằng AllCaps/SmallCaps → chữ HOA thật
                                newText = raw2.ToUpper(ViCulture);
                            }

                            if (newText != raw2)
                            {
                                var target = p.Range.Duplicate;
                                target.SetRange(p.Range.Start, p.Range.Start + effEnd);
                                target.Text = newText;
                                MelleRix.WordEngine.Interop.ComReleaser.Release(ref target);
                            }
                        }

                        if (capCaps)
                        {
                            p.Range.Font.AllCaps = 0;
                            p.Range.Font.SmallCaps = 0;
                        }
                    }
                    catch { }

                    p.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    p.Format.FirstLineIndent = 0f;
                    p.Format.LeftIndent = 0f;
                    p.Format.RightIndent = 0f;
                    p.Format.SpaceBefore = 0f;
                    p.Format.SpaceAfter = 0f;
                    p.Range.Font.Name = "Times New Roman";
                    p.Range.Font.Underline = Word.WdUnderline.wdUnderlineNone;

                    string paraText = (p.Range.Text ?? "").Replace("\r", "").Replace("\u0007", "").Trim();
                    string unsigned = ConvertToUnsigned(paraText).ToUpperInvariant();

                    // When the footer runs over more than one line, its first line gets 18 pt
                    // before; when the name line itself is the footer start, the name line gets
                    // the 18 pt instead.
                    if (signerLine < effLastLine && r == signerLine)
                    {
                        p.Format.SpaceBefore = 18f;
                    }

                    if (r == effLastLine && paraText.Length > 1)
                    {
                        // Dòng tên người ký (dòng cuối effective)
                        p.Range.Font.Size = 14;
                        p.Range.Font.Bold = -1;
                        p.Range.Font.Italic = 0;
                        p.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        p.Format.SpaceBefore = signerLine == effLastLine ? 18 : 0;
                        p.Format.SpaceAfter = 0;
                    }
                    else if (paraText.Length == 0 && r > titleLineIdx && r < signerLine && titleLineIdx > 0)
                    {
                        // Dòng trắng để ký tay giữa chức danh và tên
                        p.Range.Font.Size = 14; p.Range.Font.Bold = 0; p.Range.Font.Italic = 0;
                        p.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        p.Format.SpaceBefore = 0; p.Format.SpaceAfter = 6;
                        p.Format.LineSpacingRule = Word.WdLineSpacing.wdLineSpaceSingle;
                    }
                    else if (usesRankContent && RegexPatterns.MilitaryRank.IsMatch(paraText))
                    {
                        p.Range.Font.Size = 14; p.Range.Font.Bold = -1; p.Range.Font.Italic = 0;
                        p.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    }
                    else if (unsigned.StartsWith("TM.") || unsigned.StartsWith("KT.") || unsigned.StartsWith("TL.") || unsigned.StartsWith("TUQ.") || unsigned.StartsWith("T/M") || unsigned.StartsWith("K/T") || unsigned.StartsWith("T/L") || unsigned.StartsWith("Q. "))
                    {
                        p.Range.Font.Size = 14; p.Range.Font.Bold = -1; p.Range.Font.Italic = 0;
                        p.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    }
                    else if (paraText.Length > 0)
                    {
                        // Chức danh và các dòng khác trong ô chữ ký
                        p.Range.Font.Size = 14;
                        // Titles and other signer lines are bold except in rank and youth-union
                        // packs.
                        p.Range.Font.Bold = (usesRank || isYouthUnion) ? 0 : -1;
                        p.Range.Font.Italic = 0;
                        p.Format.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    }
                }              // kết thúc for-r cho body

                // Bảng nhiều hàng: hàng cuối cao tối thiểu 38 mm
                if (tbl.Rows.Count >= 2)
                {
                    try
                    {
                        Word.Row lastRow = tbl.Rows[tbl.Rows.Count];
                        lastRow.HeightRule = Word.WdRowHeightRule.wdRowHeightAtLeast;
                        lastRow.Height = UnitConverter.MmToPt(38f);

                        if (lastRow.Cells.Count >= 2)
                        {
                            Word.Cell c2 = lastRow.Cells[2];
                            c2.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                            c2.Range.Font.Name = "Times New Roman";
                            c2.Range.Font.Size = 14;
                            c2.Range.Font.Bold = -1;
                            c2.Range.ParagraphFormat.SpaceBefore = UnitConverter.MmToPt(30f);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // The profile's component formatting runs after all the direct formatting above, and
            // also for tables that failed partway, since it sits outside the try.
            if (profile != null)
                MelleRix.WordEngine.Formatters.SemanticComponentFormatter.Apply(
                    tbl.Range.Document, profile, tbl.Range, false, false);
        }

        public static Word.Table RebuildSignatureCleanly(Word.Document doc, SignatureData data, RulePackType rulePack, Word.Table existingTable = null, int? targetInsertPos = null, ProfileModel profile = null)
        {
            // When no data is passed, signer data is extracted from the document, using
            // existingTable as the source when one is given.
            if (doc == null) return null;
            if (data == null)
            {
                data = ComponentDataExtractor.ExtractSignatureData(doc, existingTable, rulePack);
            }

            int insertPos = -1;
            if (existingTable == null) existingTable = FindExistingSignatureTable(doc);

            if (existingTable != null)
            {
                // A table with visual content is kept and only reformatted; the caller receives
                // the same table back.
                if (HeaderRebuilder.HasVisualContent(doc, existingTable.Range))
                {
                    FormatExistingSignatureTable(existingTable, rulePack, profile);
                    return existingTable;
                }

                try
                {
                    insertPos = existingTable.Range.Start;
                    int tableEnd = existingTable.Range.End;

                    // Besides the table being replaced, one tagged template table is also deleted,
                    // provided it starts after that table ends, within 150 characters, and still
                    // looks like a signature table.
                    Word.Table alsoDelete = null;
                    try
                    {
                        for (int t2 = 1; t2 <= doc.Tables.Count; t2++)
                        {
                            Word.Table t2Obj = doc.Tables[t2];
                            if (t2Obj.Range.Start == insertPos) continue;
                            if (t2Obj.Range.Start < tableEnd) continue;
                            if (t2Obj.Range.Start > tableEnd + 150) continue;
                            if (t2Obj.Title != "MelleRix_SignatureTemplate") continue;
                            if (!IsLikelySignatureTable(doc, t2Obj)) continue;
                            alsoDelete = t2Obj;
                            break;
                        }
                    }
                    catch { }

                    existingTable.Delete();

                    if (alsoDelete != null)
                    {
                        try { alsoDelete.Delete(); } catch { }
                    }
                }
                catch { }
            }

            // The insert point is chosen in this order: the deleted table's start, then
            // targetInsertPos, then a new paragraph at the document's end.
            Word.Range r;
            if (insertPos >= 0)
            {
                // Positions are clamped to Content.End - 1, so with End 500 a stored position of
                // 520 becomes 499.
                int safeInsertPos = Math.Min(insertPos, Math.Max(0, doc.Content.End - 1));
                r = doc.Range(safeInsertPos, safeInsertPos);
            }
            else if (targetInsertPos.HasValue)
            {
                int safeTarget = Math.Min(targetInsertPos.Value, Math.Max(0, doc.Content.End - 1));
                r = doc.Range(safeTarget, safeTarget);
            }
            else
            {
                r = doc.Content;
                r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                r.InsertParagraphAfter();
                r = doc.Content;
                r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            }

            // HeaderRebuilder.EnsureNotAdjacentToTable may move the point, and the range is
            // rebuilt from its result before the table is added.
            int safeR = HeaderRebuilder.EnsureNotAdjacentToTable(doc, r.Start);
            var docR2 = doc;
            r = docR2.Range(safeR, safeR);

            var tables = doc.Tables;
            var table = tables.Add(r, 1, 2);

            table.Borders.Enable = 0;

            // "Nơi nhận:" heading + item backbone (bắt đầu bằng "- ")
            System.Collections.Generic.List<string> recipientLines = new System.Collections.Generic.List<string>();
            recipientLines.Add("Nơi nhận:");
            // Extracted recipient lines are written as given under the heading; with none, a "Như
            // trên" item and a rule-pack filing line are used.
            if (data.Recipients != null && data.Recipients.Count > 0)
            {
                recipientLines.AddRange(data.Recipients);
            }
            else
            {
                recipientLines.Add("- Như trên;");
                recipientLines.Add(RulePackTraits.IsYouthUnion(rulePack) ? "- Lưu VP." : "- Lưu: VT.");
            }
            table.Cell(1, 1).Range.Text = string.Join("\r\n", recipientLines.ToArray());

            // Signer block: Authority + Title + 4 dòng trắng + tên người ký.
            System.Collections.Generic.List<string> sigLines = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(data.Authority)) sigLines.Add(data.Authority);
            if (!string.IsNullOrEmpty(data.Title)) sigLines.Add(data.Title);
            // 4 empty + name = 5 lines minimum (Authority + Title when present)
            sigLines.Add("");
            sigLines.Add("");
            sigLines.Add("");
            sigLines.Add("");

            string nameStr = !string.IsNullOrEmpty(data.SignerName) ? data.SignerName :
                             (rulePack == RulePackType.HD05_VPTW || RulePackTraits.IsYouthUnion(rulePack)
                                 ? "Nguyễn Văn A" : "Trần Văn B");
            // The rank is put in front of the name only when the rule pack uses ranks and the name
            // does not already contain it, ignoring case; a rank already in the name is not added
            // twice.
            if (RulePackTraits.UsesRankBeforeSignerName(rulePack))
            {
                if (!string.IsNullOrEmpty(data.MilitaryRank) && !nameStr.ToLowerInvariant().Contains(data.MilitaryRank.ToLowerInvariant()))
                {
                    nameStr = data.MilitaryRank.Trim() + " " + nameStr.Trim();
                }
            }
            sigLines.Add(nameStr);

            table.Cell(1, 2).Range.Text = string.Join("\r\n", sigLines.ToArray());

            FormatExistingSignatureTable(table, rulePack, profile);
            return table;
        }

        /// <summary>
        /// Inserts a signature table if the document has none.
        ///
        /// Documents attached to a decision only get a closing "./." mark.
        /// With `signer` + `profile` the signer table is built by SignerBlockBuilder;
        /// otherwise a template signature table is built and tagged
        /// "MelleRix_SignatureTemplate".
        /// </summary>
        public static void AutoInsertMissingSignature(Word.Document doc, RulePackType rulePack, ProfileModel profile = null, SignerProfile signer = null, RecipientProfile recipient = null)
        {
            // Inserts a signature block only when none is found, trying the existing-table check,
            // then the trailing-block check, then the raw-cue check, in that order.
            if (doc == null) return;

            if (IsDocumentAttachedToDecision(doc) && FindExistingSignatureTable(doc) == null)
            {
                Word.Range end = doc.Content;
                end.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                // Appends the mark at the very end instead of before a signature. In attached
                // documents the signature belongs to the main decision, not to this one. A
                // document that already ends with "./." or "/." keeps its one mark.
                string lastParaText = (end.Paragraphs.Last.Range.Text ?? "").Trim();
                // Trim drops the trailing paragraph mark, so a last paragraph ending "…./." is
                // recognised and no second mark is added.
                if (!lastParaText.EndsWith("/."))
                    end.InsertAfter("\r\n./.");
                return;
            }

            if (FindExistingSignatureTable(doc) != null) return;
            if (IsDocEndingWithSignatureBlock(doc)) return;
            if (HasRawSignatureCueNearEnd(doc)) return;

            // With both a signer and a profile, SignerBlockBuilder builds the block and no
            // template tag is set.
            if (signer != null && profile != null)
            {
                SignerBlockBuilder.InsertOrUpdateSignerTable(doc, profile, signer, recipient);
                return;
            }

            // existingTable and targetInsertPos are null and no signature table exists, so
            // RebuildSignatureCleanly extracts data itself and appends the table at the document's
            // end.
            Word.Table newTable = RebuildSignatureCleanly(doc, null, rulePack, null, null, profile);
            // The title tag is what IsOwnedPlaceholderSignature and RebuildSignatureCleanly look
            // for when they later remove this template.
            if (newTable != null)
                newTable.Title = "MelleRix_SignatureTemplate";
        }
    }
}
