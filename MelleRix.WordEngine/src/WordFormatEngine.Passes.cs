using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Interfaces;
using MelleRix.Core.Models;
using MelleRix.Core.Personalization;
using MelleRix.WordEngine.Builders;
using MelleRix.WordEngine.Formatters;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine
{
    public partial class WordFormatEngine
    {
        /// <summary>
        /// Standalone Bang Bieu pass.
        ///
        /// - Formats every <see cref="Table"/> in the document via
        ///   <see cref="TableFormatter.FormatTables(Document, TablePreset)"/>.
        /// - Wrapped in <see cref="ScreenFreezeScope"/> +
        ///   <see cref="SafeUndoScope"/>.
        ///
        /// When <paramref name="preset"/> is null, the active profile's
        /// default preset is used.
        /// </summary>
        public FormattingResult ApplyTablesOnly(Document doc, TablePreset preset = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));
            EnsureEditablePrintView(doc);

            var sw = Stopwatch.StartNew();
            Application app = null;
            try
            {
                app = doc.Application;
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Bảng Biểu"))
                {
                    // A null preset falls back to the profile's own table preset.
                    var effective = preset ?? _ruleEngine.ActiveProfile.TablePreset;
                    TableFormatter.FormatTables(doc, effective);

                    sw.Stop();
                    return FormattingResult.Succeeded(
                        _ruleEngine.ActiveProfile.RulePack, 0, doc.Tables.Count, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
            finally
            {
                // The Application reference obtained from doc is released even when formatting
                // throws.
                ComReleaser.Release(ref app);
            }
        }

        public FormattingResult FixDocumentTables(Document doc, RulePackType? forcedRulePack = null)
        {
            if (forcedRulePack.HasValue)
            {
                // Forcing a rule pack changes the engine's active profile for later calls too, not
                // just this one.
                _ruleEngine.SetActiveProfile(forcedRulePack.Value);
            }
            return ApplyTablesOnly(doc, _ruleEngine.ActiveProfile.TablePreset);
        }

        /// <summary>
        /// Standalone spacing/paragraph fixer — runs the paragraph pass under
        /// the forced (or active) rule pack. Wrapped in
        /// <see cref="ScreenFreezeScope"/> + <see cref="SafeUndoScope"/>.
        /// </summary>
        public FormattingResult FixDocumentSpacing(Document doc, RulePackType? forcedRulePack = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));

            var sw = Stopwatch.StartNew();
            Application app = null;
            try
            {
                app = doc.Application;
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chuẩn Hóa Giãn Dòng & Đoạn"))
                {
                    var pack = forcedRulePack ?? _ruleEngine.ActiveProfile.RulePack;
                    // Setting the active profile here also re-applies it when no pack is forced.
                    _ruleEngine.SetActiveProfile(pack);
                    var profile = _ruleEngine.ActiveProfile;

                    int count = FormatAllParagraphs(doc, profile, null);
                    sw.Stop();
                    return FormattingResult.Succeeded(pack, count, 0, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
            finally
            {
                ComReleaser.Release(ref app);
            }
        }

        /// <summary>
        /// Standalone Số Trang endpoint — applies only the page-number
        /// block defined by <paramref name="preset"/> (or the active
        /// profile's default). All other formatting passes (paragraph,
        /// table, header, signer) are skipped to keep this operation
        /// fast and to avoid touching body content.
        /// </summary>
        public FormattingResult ApplyPageNumbersOnly(Document doc, PageNumberPreset preset = null)
        {
            if (doc == null) return FormattingResult.Failed(new ArgumentNullException(nameof(doc)));

            var sw = Stopwatch.StartNew();
            Application app = null;
            try
            {
                app = doc.Application;
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Đánh Số Trang"))
                {
                    var effective = preset ?? _ruleEngine.ActiveProfile.PageNumber;

                    // The false argument is passed through to the page number formatter. Only the
                    // footer block is rewritten here.
                    HeaderFooterFormatter.ApplyPageNumbers(doc, effective, false);

                    sw.Stop();
                    return FormattingResult.Succeeded(
                        _ruleEngine.ActiveProfile.RulePack, 0, 0, sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return FormattingResult.Failed(ex);
            }
            finally
            {
                ComReleaser.Release(ref app);
            }
        }

        /// <summary>
        /// Chèn Khối Tiêu Đề — national-agency header table only. Uses the
        /// supplied agency/profile (or the active document profile) without
        /// re-running font/table/spacing normalisation for the whole document.
        /// </summary>
        public Table InsertAgencyHeader(
            Document doc,
            AgencyProfile agency,
            ProfileModel profile = null,
            string documentNumber = null,
            string documentDate = null)
        {
            if (doc == null) return null;
            ReloadPersonalization();
            var effectiveProfile = profile ?? _ruleEngine.ActiveProfile;
            var app = doc.Application;
            try
            {
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chèn Khối Tiêu Đề"))
                {
                    var table = NationalHeaderBuilder.InsertOrUpdateHeaderTable(
                        doc, effectiveProfile, agency, documentNumber, documentDate);

                    // The header table is already in the document. Failures after this point only skip
                    // the refresh steps.
                    try
                    {
                        FormatHeaderComponent(doc, effectiveProfile.RulePack, effectiveProfile, true, false);

                        // Refresh the "Kính gửi" underline right after the
                        // agency block is built.
                        UnderlineFormatter.RefreshAgencyLine(doc);

                        UnderlineFormatter.RepairHeaderLines(doc, effectiveProfile.RulePack);
                        // Rebuild steps may replace the table object, so it is looked up again. If
                        // none is found, the inserted one is kept.
                        table = HeaderRebuilder.FindExistingHeaderTable(doc) ?? table;
                    }
                    catch
                    {
                        // Keep the inserted header even if optional composer refresh fails.
                    }

                    return table;
                }
            }
            finally
            {
                ComReleaser.Release(ref app);
            }
        }

        /// <summary>
        /// Chèn Khối Ký Tên — signer block table only.
        /// </summary>
        public Table InsertSignerBlock(
            Document doc,
            SignerProfile signer,
            RecipientProfile recipient,
            ProfileModel profile = null)
        {
            if (doc == null) return null;
            ReloadPersonalization();
            var effectiveProfile = profile ?? _ruleEngine.ActiveProfile;
            var app = doc.Application;
            try
            {
                using (new ScreenFreezeScope(app))
                using (new SafeUndoScope(app, "V-Format Chèn Khối Ký Tên"))
                {
                    return SignerBlockBuilder.InsertOrUpdateSignerTable(
                        doc, effectiveProfile, signer, recipient);
                }
            }
            finally
            {
                ComReleaser.Release(ref app);
            }
        }

        private static string ConvertToUnsigned(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string pattern = @"\p{IsCombiningDiacriticalMarks}+";
            string inputStr = text.Normalize(NormalizationForm.FormD);
            // FormD splits accented letters into a base letter plus combining marks, and the regex
            // removes the marks. đ has no decomposition, so it is mapped by hand. For example,
            // "Điều" becomes "Dieu".
            string result = System.Text.RegularExpressions.Regex.Replace(inputStr, pattern, string.Empty).Replace('đ', 'd').Replace('Đ', 'D');
            return result;
        }

        /// <summary>
        /// True if the paragraph text is the start of the document body (after the
        /// header/signer metadata block): a "Căn cứ"/"Xét" clause, an intro phrase,
        /// a heading/clause/point marker, text ending with ":", or a long paragraph
        /// that does not start in lowercase.
        /// </summary>
        public static bool IsBodyStarter(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            var t = text.Replace("\r", "").Replace("\n", "").Replace("\u0007", "").Trim();
            if (t.Length == 0) return false;
            // Diacritics and đ/Đ are stripped and the text is upper-cased, so "Căn cứ" and "CĂN
            // CỨ" both compare as "CAN CU".
            var un = ConvertToUnsigned(t).ToUpperInvariant();
            // The all-caps test needs more than 5 characters, so short labels like "I." are not
            // treated as capitalised titles. An all-caps title line skips the intro-phrase checks
            // below, even if it starts with "CAN CU".
            bool allUpper = t.Length > 5 && t.ToUpperInvariant() == t;

            if (!allUpper) {
                // "QUA " is a prefix of "QUA KIEM TRA", so the longer test never decides anything
                // on its own. Both return true.
                if (un.StartsWith("QUA KIEM TRA") || un.StartsWith("QUA ") ||
                    un.StartsWith("CAN CU") || un.StartsWith("XET ") ||
                    un.StartsWith("THOI GIAN QUA") || un.StartsWith("TRONG NHUNG NAM QUA") ||
                    un.StartsWith("TRONG THOI GIAN QUA")) {
                    return true;
                }
            }

            if (!allUpper) {
                if (un.StartsWith("THUC HIEN") || un.StartsWith("NHAM ") || un.StartsWith("DE ")) {
                    // "THUC HIEN", "NHAM" and "DE" openers count as body text only when they close
                    // with a colon, "NHU SAU:", or form a long full sentence (over 80 characters
                    // ending with "."). A short phrase with these openers stays metadata.
                    if (t.EndsWith(":") || un.EndsWith("NHU SAU:") || un.EndsWith("NHU SAU :") || (t.Length > 80 && t.EndsWith("."))) {
                        return true;
                    }
                }
            }

            if (un.StartsWith("KINH GUI") || un.StartsWith("DIEU ") ||
                un.StartsWith("QUYET DINH:") || un.StartsWith("BAN HANH:") || un.StartsWith("QUY DINH:") ||
                un.StartsWith("THONG BAO:") || un.StartsWith("KET LUAN:") ||
                un.StartsWith("I. ") || un.StartsWith("II. ") || un.StartsWith("III. ") || un.StartsWith("IV. ") || un.StartsWith("V. ") ||
                un.StartsWith("VI. ") || un.StartsWith("VII. ") || un.StartsWith("1. ") || un.StartsWith("2. ") || un.StartsWith("3. ") ||
                un.StartsWith("- ") || un.StartsWith("+ ") || un.StartsWith("NOI NHAN") || un.StartsWith("TM.") || un.StartsWith("KT.") ||
                // Part / chapter markers are body content, never agency metadata.
                un.StartsWith("PHAN ") || un.StartsWith("CHUONG ") || un.StartsWith("MUC ") || un.StartsWith("TIEU MUC "))
            {
                return true;
            }
            if (un.EndsWith("NHU SAU:") || un.EndsWith("NHU SAU :") || un.EndsWith(":")) return true;
            // A paragraph over 200 characters that does not start lowercase is treated as body
            // text. A lowercase start means it continues the previous line.
            if (!char.IsLower(t[0]) && t.Length > 200) return true;
            return false;
        }

        /// <summary>
        /// Part-label casing: keeps the first word's initial letter as written and lowercases the rest of it;
        /// lowercases every following word except roman numerals and words starting with a digit.
        /// "PHẦN THỨ NHẤT" → "Phần thứ nhất".
        /// </summary>
        internal static string LowercasePartLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return label;
            var parts = label.Split(new[] { ' ' });
            bool first = true;
            for (int i = 0; i < parts.Length; i++)
            {
                var w = parts[i];
                if (w.Length == 0) continue;
                // Roman numerals, optionally followed by "." or ":", keep their case. For example,
                // "II." stays upper in "Phần II.".
                bool isRoman = System.Text.RegularExpressions.Regex.IsMatch(w, @"^[IVXLCDM]+[.:]?$");
                bool isDigit = System.Text.RegularExpressions.Regex.IsMatch(w, @"^\d");
                // Only the rest of the first word is lowered, so its first letter keeps the case
                // it was written in. For example, "PHẦN" becomes "Phần".
                if (first) { parts[i] = w.Substring(0, 1) + w.Substring(1).ToLowerInvariant(); first = false; }
                else if (!isRoman && !isDigit) parts[i] = w.ToLowerInvariant();
            }
            return string.Join(" ", parts);
        }
        public static bool IsBareHeadingLabel(string text)
        {
            var t = (text ?? "").Trim().TrimEnd('.', ':').Trim();
            // The length limit of 30 keeps longer lines out, such as "Phần thứ nhất" followed by a
            // title on the same line.
            return System.Text.RegularExpressions.Regex.IsMatch(t, @"^((Chương|Phần)\s+([IVXLCDM]+|\d+)|Phần\s+thứ\s+\p{L}+)$",
                       System.Text.RegularExpressions.RegexOptions.IgnoreCase) && !(t.Length > 30);
        }
        public static bool IsHeadingTitleLine(string text)
        {
            var t = (text ?? "").Trim();
            if (t.Length < 2 || t.Length > 250) return false;
            if (RegexPatterns.ArticleTitle.IsMatch(t) || RegexPatterns.ChapterHeader.IsMatch(t) ||
                RegexPatterns.PartHeader.IsMatch(t) || IsRomanNumeralHeading(t) || IsClauseHeading(t) || RegexPatterns.PointLetter.IsMatch(t))
                return false;
            bool hasLetter = false;
            // Any lowercase letter disqualifies the line. A line with no letters, such as "1.2",
            // is not a title either.
            foreach (char ch in t) { if (char.IsLetter(ch)) { hasLetter = true; if (char.IsLower(ch)) return false; } }
            return hasLetter;
        }
        public static bool IsRomanNumeralHeading(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();
            if (t.Length < 3) return false;
            int dotIdx = t.IndexOf('.');
            int dashIdx = t.IndexOf("- ", StringComparison.Ordinal);
            // A "- " separator within the first 6 characters wins over a later dot, so "II- Nội
            // dung" is recognised.
            if (dashIdx >= 1 && dashIdx <= 6) { if (dotIdx < 0 || dashIdx < dotIdx) dotIdx = dashIdx; }
            if (dotIdx >= 1 && dotIdx <= 6)
            {
                var candidate = t.Substring(0, dotIdx).Trim().ToUpperInvariant();
                if (candidate == "I" || candidate == "II" || candidate == "III" || candidate == "IV" || candidate == "V" ||
                    candidate == "VI" || candidate == "VII" || candidate == "VIII" || candidate == "IX" || candidate == "X")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Titled clause sub-heading: short, does NOT end like a body sentence
        /// (no terminal ". ; ,"), and after dropping a leading "1." / "a." marker
        /// and quoted text, holds no further ". ; ! ?".
        /// </summary>
        public static bool IsTitledClause(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Replace("\r", "").Replace("\u0007", "").Trim();
            if (t.Length == 0 || t.Length > 240) return false;
            char last = t[t.Length - 1];
            if (last == '.' || last == ';' || last == ',') return false;
            // The marker is stripped first, so the dot in "1." or "a." is not counted as sentence
            // punctuation.
            string label = System.Text.RegularExpressions.Regex.Replace(t, @"^(?:\d+|[A-Za-zĐđ])\.\s*", "");
            // Quoted text is removed, so a title that quotes a sentence with its own "." still
            // counts as titled.
            label = System.Text.RegularExpressions.Regex.Replace(label, @"“[^”]*”|""[^""]*""", "");
            if (label.IndexOfAny(new[] { '.', ';', '!', '?' }) >= 0) return false;
            return true;
        }

        /// <summary>
        /// Youth multi-level numbering: returns the number of dot-separated
        /// parts of the numeric prefix (1.2 → 2, 1.2.1 → 3). Returns 0 when
        /// the prefix is not a multi-level numeric outline.
        /// </summary>
        public static int GetYouthMultiLevelDepth(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var m = YouthMultiLevelNumber.Match(text);
            if (!m.Success) return 0;
            // Group 1 holds the dotted number. For example, "1.2.1" splits into 3 parts, giving
            // depth 3.
            return m.Groups[1].Value.Split('.').Length;
        }

        private static void ApplyYouthMultiLevelStyle(Paragraph p, string cleanTxt)
        {
            int depth = GetYouthMultiLevelDepth(cleanTxt);
            // Depth 1 (a single number) is left to the ordinary clause rules.
            if (depth < 2 || p == null) return;

            bool boldNum = depth == 2;         // 1.2 — bold; deeper levels are not
            bool italicNum = depth <= 3;       // up to 1.2.1 — italic

            try
            {
                string body = YouthMultiLevelNumber.Replace(cleanTxt, "").Trim();
                bool titled = IsTitledClause(body.TrimEnd(':'));
                if (titled)
                {
                    // Whole clause (number + title) follows the title rule.
                    p.Range.Font.Bold = boldNum ? -1 : 0;
                    p.Range.Font.Italic = italicNum ? -1 : 0;
                    // Hold heading text with its following paragraph so print/PDF
                    // pagination cannot orphan the clause title on a page bottom.
                    p.Format.KeepWithNext = -1;
                    p.Format.KeepTogether = -1;
                }
                else
                {
                    // Body paragraph: normalize only the leading 1.2.x number.
                    string full = p.Range.Text ?? "";
                    var mNum = YouthMultiLevelNumber.Match(full);
                    // The span is computed from text offsets, which only line up with document
                    // positions when there are no field codes.
                    if (mNum.Success && p.Range.Fields.Count == 0)
                    {
                        // Body text under a numbering pattern must not inherit
                        // bold/italic from the numbering marker.
                        p.Range.Font.Bold = 0;
                        p.Range.Font.Italic = 0;
                        var r = p.Range.Duplicate;
                        r.SetRange(p.Range.Start, p.Range.Start + mNum.Length);
                        r.Font.Bold = boldNum ? -1 : 0;
                        r.Font.Italic = italicNum ? -1 : 0;
                        ComReleaser.Release(ref r);
                    }
                }
            }
            catch
            {
                // Never block the wider formatting pass.
            }
        }

        public static bool IsClauseHeading(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();
            if (t.Length < 3) return false;
            int dotIdx = t.IndexOf('.');
            // The dot must be at index 1 to 4. "12. Nội dung" matches. "1.2.3" also matches,
            // because only the part before the first dot is parsed.
            if (dotIdx >= 1 && dotIdx <= 4)
            {
                var numberPart = t.Substring(0, dotIdx).Trim();
                if (int.TryParse(numberPart, out int n) && n >= 1 && n <= 99)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsLetterHeading(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();
            if (t.Length < 3 || t.Length > 80) return false;
            if (char.IsLetter(t[0]) && t[1] == '.')
            {
                // Index 160 is the non-breaking space, often typed after "a." in Word.
                if (t[2] == ' ' || t[2] == '\t' || t[2] == (char)160)
                {
                    char upper = char.ToUpperInvariant(t[0]);
                    if ((upper >= 'A' && upper <= 'Z') || upper == 'Đ')
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool IsLeadInSentence(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string txt = text.Replace("\r", "").Replace("\u0007", "").Trim();
            return LeadInEnding.IsMatch(txt);
        }

        // ---------------------------------------------------------------
        // Inline spacing cleanup (P-SPC).
        //   Xoa khoang trong thua: chuoi nhieu dau cach, dau cach truoc dau
        //   cau va sau '('. Doc text mot lan moi dong; xoa tu phai sang trai
        //   (offsets khong bi lech). Bo qua dong chua tab hoac field (tranh
        //   hong so trang/muc luc). Tra ve so doan da xoa.
        // ---------------------------------------------------------------
        private static int CleanupInlineSpacing(Document doc)
        {
            int fixedCount = 0;
            Paragraphs paras = doc.Paragraphs;
            int pCount = paras.Count;
            // pCount is taken once. Deletions inside a paragraph never remove its paragraph mark,
            // so the indexes stay valid.
            for (int i = 1; i <= pCount; i++)
            {
                OperationProgress.Step(null);
                Paragraph p = null;
                Range r = null;
                try
                {
                    p = paras[i];
                    r = p.Range;
                    string s = r.Text ?? "";
                    // Paragraphs shorter than 3 characters cannot hold a collapsible run plus
                    // text. Any tab marks a table-of-contents style line with leaders, which must
                    // keep its spacing.
                    if (s.Length < 3 || s.IndexOf('\t') >= 0) continue; // tab = cau truc muc luc
                    if (s.IndexOf("  ", StringComparison.Ordinal) < 0 &&
                        s.IndexOf("\u00A0", StringComparison.Ordinal) < 0 &&
                        !SpaceBeforePunct.IsMatch(s) && !SpaceAfterOpenParen.IsMatch(s)) continue;
                    // Checked after the cheap text tests so that Fields, a COM round trip, is only
                    // queried on paragraphs that actually need cleanup.
                    if (r.Fields.Count > 0) continue;   // bao toan so trang/field
                    bool hasTables = r.Tables.Count > 0;

                    // One mark per character of the paragraph text. Marked characters are deleted
                    // later as contiguous runs, and a character matched by several patterns is
                    // still deleted only once.
                    bool[] mark = new bool[s.Length];
                    foreach (Match m in MultiSpaceRun.Matches(s))
                    {
                        // Ngoai bang chi xu ly chuoi ngan (< 4 khoang);
                        // trong bang xu ly moi chuoi.
                        if (m.Length < 4 || hasTables)
                            for (int k = m.Index + 1; k < m.Index + m.Length; k++) mark[k] = true; // giu ky tu dau
                    }
                    foreach (Match m in SpaceBeforePunct.Matches(s))
                    {
                        if (m.Length < 4 || hasTables)
                        {
                            // stIdx is the punctuation character that follows the whitespace. The
                            // match ends before it, so s[stIdx] is within the string.
                            int stIdx = m.Index + m.Length;
                            // Khong xoa khoang trong truoc so dang ".14" — ky tu sau dau cham la chu so.
                            if (s[stIdx] == '.' && stIdx + 1 < s.Length && char.IsDigit(s[stIdx + 1])) continue;
                            for (int k = m.Index; k < stIdx; k++) mark[k] = true;    // xoa het truoc dau cau
                        }
                    }
                    foreach (Match m in SpaceAfterOpenParen.Matches(s))
                    {
                        if (m.Length < 4 || hasTables)
                            for (int k = m.Index; k < m.Index + m.Length; k++) mark[k] = true; // xoa het sau '('
                    }

                    int baseStart = r.Start;
                    // Run deletion walks from the last marked index down to 0, so deleting a run
                    // never shifts the offsets of runs still to be deleted, which all lie to its
                    // left.
                    int end = s.Length - 1;
                    while (end >= 0)
                    {
                        if (!mark[end]) { end--; continue; }
                        int runStart = end;
                        while (runStart - 1 >= 0 && mark[runStart - 1]) runStart--;
                        Range dr = doc.Range(baseStart + runStart, baseStart + end + 1);
                        string seg = dr.Text ?? "";
                        // Deletes only when the live range still holds exactly the expected number
                        // of characters and they are all spaces or non-breaking spaces. If the
                        // paragraph text and the document offsets disagree, for example because of
                        // hidden field codes, nothing is deleted.
                        if (seg.Length == end - runStart + 1 &&
                            seg.Trim(' ', '\u00A0').Length == 0)
                        {
                            dr.Delete(Type.Missing, Type.Missing);
                            fixedCount++;
                        }
                        ComReleaser.Release(ref dr);
                        end = runStart - 1;
                    }
                    ComReleaser.Release(ref r);
                }
                catch
                {
                    // best-effort: bo qua dong loi, khong huy ca pass
                }
                finally
                {
                    ComReleaser.Release(ref r);
                    ComReleaser.Release(ref p);
                }
            }
            ComReleaser.Release(ref paras);
            return fixedCount;
        }

        private static bool IsBlankOrBreakText(string t)
        {
            if (t == null) return true;
            foreach (char c in t)
            {
                if (c != '\r' && c != '\n' && c != '\u0007' && c != '\u000C' &&
                    c != '\u000B' && c != '\t' && c != ' ' && c != '\u00A0') return false;
            }
            return true;
        }

        private static int RemoveTrailingBlankPages(Document doc)
        {
            int removed = 0;
            int origSecCount = doc.Sections.Count;
            // The guard caps the loop at 500 deletions, so a document whose last paragraph is
            // never removed cannot spin forever.
            for (int guard = 0; guard < 500; guard++)
            {
                int pc = doc.Paragraphs.Count;
                // At least two paragraphs are needed, because the range deleted runs from the
                // previous paragraph's start to the last one's start. The final paragraph mark
                // itself is never deleted.
                if (pc < 2) break;
                Range last = doc.Paragraphs[pc].Range;
                Range prev = doc.Paragraphs[pc - 1].Range;
                if (last.Tables.Count > 0 || !IsBlankOrBreakText(last.Text)) break;
                if (prev.Tables.Count > 0 || !IsBlankOrBreakText(prev.Text)) break;
                if (prev.InlineShapes.Count > 0 || prev.Fields.Count > 0) break;
                try { if (prev.ShapeRange.Count > 0) break; } catch { }   // text box on this para
                // Only paragraphs in the original last section are removed. A blank paragraph in
                // an earlier section means the deletion would merge or drop a section break along
                // with its page setup.
                if (prev.Sections[1].Index != origSecCount) break;        // SECTION-SAFE
                // This removes the previous blank paragraph and keeps the last paragraph mark. The
                // loop then repeats on the new last pair, so a run of N blank paragraphs shrinks
                // to one.
                doc.Range(prev.Start, last.Start).Delete();
                removed++;
            }
            // trailing delete sometimes leaves a break as the last parsed paragraph text
            try
            {
                int lp = doc.Paragraphs.Count;
                Range lastP = doc.Paragraphs[lp].Range;
                string lt = lastP.Text ?? "";
                // This cleanup only runs when the section count is unchanged. That confirms the
                // form feed found here is a page break and not a section break whose deletion
                // would merge sections.
                if (lastP.Tables.Count == 0 && IsBlankOrBreakText(lt) && lt.IndexOf('\u000C') >= 0 &&
                    lastP.Sections[1].Index == doc.Sections.Count && doc.Sections.Count == origSecCount)
                {
                    // The scan runs from right to left, so deleting one form feed does not shift
                    // the index of those still to be checked.
                    for (int k = lt.Length - 1; k >= 0; k--)
                    {
                        if (lt[k] != '\u000C') continue;              // break chars only; plain CR = last section mark
                        doc.Range(lastP.Start + k, lastP.Start + k + 1).Delete();
                        removed++;
                    }
                }
            }
            catch { }
            return removed;
        }

        /// <summary>
        /// Remove stray leading whitespace/tabs at the start of a paragraph.
        /// </summary>
        private static void StripLeadingTabs(Paragraph p)
        {
            try
            {
                string txt = p.Range.Text;
                if (string.IsNullOrEmpty(txt)) return;
                char c0 = txt[0];
                if (c0 != '\t' && c0 != ' ' && c0 != (char)160) return;
                int n = 0;
                while (n < txt.Length &&
                       (txt[n] == '\t' || txt[n] == ' ' || txt[n] == (char)160) &&
                       txt[n] != '\r' && txt[n] != '\n')
                {
                    n++;
                }

                // If n reaches the end of the text before its mark, the whole paragraph is blank,
                // and it is left for the blank-page logic instead.
                if (n <= 0 || n >= txt.TrimEnd('\r', '\n', '\u0007').Length) return;
                var r = p.Range.Duplicate;
                r.End = r.Start + n;
                r.Delete();
                ComReleaser.Release(ref r);
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Convert auto-numbering (numeric, "-" and "+" markers) in the body into
        /// literal prefixes and clear the left indent, removing the blank gaps at
        /// paragraph starts. Paragraphs inside tables or before
        /// <paramref name="bodyStart"/> are left alone.
        /// </summary>
        private static int ConvertBodyAutoNumbering(Document doc, int bodyStart)
        {
            int converted = 0;
            ListParagraphs lps = null;
            try
            {
                lps = doc.ListParagraphs;
                // Snapshot + end-to-start order so InsertBefore / list strip
                // do not perturb the range we already queued.
                var snap = new List<Paragraph>();
                foreach (Paragraph lp in lps)
                {
                    snap.Add(lp);
                }

                // Sorted by descending start. Each InsertBefore then lands after every paragraph
                // still to be processed, so their starts stay valid.
                snap.Sort((a, b) => b.Range.Start.CompareTo(a.Range.Start));

                foreach (var lp in snap)
                {
                    try
                    {
                        // Paragraphs in the header block before bodyStart, and list items inside
                        // table cells, keep their automatic numbering.
                        if (lp.Range.Start < bodyStart || lp.Range.Tables.Count > 0) continue;

                        string raw = (lp.Range.ListFormat.ListString ?? "").Trim();

                        string restore = null;
                        // Only 1- or 2-digit markers with an optional "." or ")" are converted.
                        // For example, "3)" becomes the literal "3. " and "12." becomes "12. ".
                        // Letter, roman or multi-level markers are skipped.
                        var mi = Regex.Match(raw, @"^(\d{1,2})([.)]?)$");
                        if (mi.Success) restore = mi.Groups[1].Value + ". ";
                        else if (raw == "-" || raw == "–" || raw == "−" || raw == "\uF02D") restore = "- ";
                        else if (raw == "+" || raw == "\uF02B") restore = "+ ";

                        if (restore == null) continue;

                        string body = (lp.Range.Text ?? "").Replace("\r", "").Replace("\u0007", "").Trim();
                        // An empty list item is left numbered. Converting it would leave a lone
                        // literal marker on a blank line.
                        if (body.Length == 0) continue;

                        // Numbering is removed before the literal text is inserted, so the new
                        // prefix is not followed by a second automatic marker. LeftIndent is reset
                        // because the hanging indent belonged to the list.
                        lp.Range.ListFormat.RemoveNumbers(WdNumberType.wdNumberParagraph);
                        lp.Range.InsertBefore(restore);
                        lp.Format.LeftIndent = 0;
                        converted++;
                    }
                    catch
                    {
                        // best-effort per paragraph
                    }
                }
            }
            catch
            {
                // best-effort
            }
            finally
            {
                ComReleaser.Release(ref lps);
            }
            return converted;
        }
        private static bool IsFollowedByBodyContent(Paragraphs paras, int index, int total)
        {
            // Only the next 3 paragraphs are examined, and only the first non-empty one among them
            // decides the result.
            for (int k = index + 1; k <= Math.Min(total, index + 3); k++)
            {
                string nt = CleanParagraphText(paras[k].Range.Text);
                if (nt.Length == 0) continue;
                // The answer is true when that paragraph is a legal-basis clause or longer than 60
                // characters.
                return RegexPatterns.LegalGround.IsMatch(nt) || nt.Length > 60;
            }
            return false;
        }
    }
}
