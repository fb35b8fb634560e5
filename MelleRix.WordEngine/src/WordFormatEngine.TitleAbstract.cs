using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Word = Microsoft.Office.Interop.Word;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Rules;
using MelleRix.WordEngine.Builders;
using MelleRix.WordEngine.Formatters;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine
{
    /// <summary>
    /// Các phần dùng chung của công cụ định dạng: font ký hiệu, kiểm tra bảng mã cũ, Tên loại &amp;
    /// Trích yếu, kết quả theo thành phần và các biểu thức chính quy riêng của công cụ.
    /// </summary>
    public partial class WordFormatEngine
    {
        // ==========================================
        // FONT KÝ HIỆU
        // ==========================================

        /// <summary>
        /// Các font ký hiệu mà thao tác định dạng phải giữ nguyên (ô vuông, dấu tích, mũi tên...):
        /// ký tự của chúng nằm ở vùng mã riêng, đổi sang Times New Roman sẽ thành ký tự khác.
        /// </summary>
        internal static readonly string[] SymbolFontNames =
        {
            "Symbol",
            "Wingdings",
            "Wingdings 2",
            "Wingdings 3",
            "Webdings"
        };

        /// <summary>
        /// Giữ nguyên các vùng font ký hiệu trong suốt một thao tác: chụp lại khi tạo
        /// (CaptureSymbolFontRuns), gán lại tên font khi gọi Restore và khi kết thúc
        /// (RestoreSymbolFontRuns). Restore can be called in the middle of an operation, for
        /// example right after the whole document is set to Times New Roman; Dispose restores once
        /// more, so formatting done after that is covered too.
        /// </summary>
        private sealed class SymbolFontScope : IDisposable
        {
            private readonly Word.Document _doc;
            private List<Tuple<Word.Range, string>> _runs;

            public SymbolFontScope(Word.Document doc)
            {
                _doc = doc;
                _runs = CaptureSymbolFontRuns(doc);
            }

            public void Restore()
            {
                if (_runs == null) return;
                RestoreSymbolFontRuns(_doc, _runs);
            }

            public void Dispose()
            {
                if (_runs == null) return;
                try
                {
                    Restore();
                }
                finally
                {
                    // The captured ranges are COM objects held for the whole operation; they are
                    // released once the last restore is done.
                    foreach (var run in _runs)
                    {
                        Word.Range r = run.Item1;
                        ComReleaser.Release(ref r);
                    }
                    _runs = null;
                }
            }
        }

        // ==========================================
        // KẾT QUẢ THEO THÀNH PHẦN
        // ==========================================

        /// <summary>
        /// What a component pass (header, signature) did; DescribeOutcome turns it into the status
        /// text of the result.
        /// </summary>
        private enum ComponentOutcome
        {
            /// <summary>The pass did not run (its option is off).</summary>
            Unchanged,
            /// <summary>The existing block was formatted in place.</summary>
            Formatted,
            /// <summary>The block was rebuilt from the data extracted from it.</summary>
            Rebuilt,
            /// <summary>A raw (untabled) block was converted into the standard table.</summary>
            Converted,
            /// <summary>A template block was inserted, to be filled in by the user.</summary>
            InsertedTemplate,
            /// <summary>An attached document: only the "./." end mark is handled.</summary>
            AppendixEnding,
            /// <summary>A raw block was kept as typed and only styled by role.</summary>
            KeptRawBlock,
            /// <summary>Nothing to work on was found; the document was left as it is.</summary>
            Missing
        }

        // ==========================================
        // KIỂM TRA BẢNG MÃ CŨ (TCVN3 / VNI)
        // ==========================================

        /// <summary>
        /// Từ chối định dạng văn bản còn chữ gõ bằng bảng mã cũ (TCVN3 ".Vn…", VNI "VNI-…"): đổi phông
        /// của những đoạn đó sang Times New Roman sẽ làm hỏng chữ tiếng Việt. Returns the refusal
        /// (nothing has been changed yet), or null when the document is Unicode and the operation
        /// may go on.
        /// </summary>
        private FormattingResult CheckLegacyEncoding(Word.Document doc, RulePackType? forcedRulePack)
        {
            if (doc == null) return null;

            HashSet<string> fonts = WordToolEngine.FindLegacyEncodingFonts(doc);
            if (fonts.Count == 0) return null;

            bool hasTcvn3 = fonts.Any(f => f.StartsWith(".Vn", StringComparison.OrdinalIgnoreCase));
            bool hasVni = fonts.Any(f => f.StartsWith("VNI-", StringComparison.OrdinalIgnoreCase));
            string encodings = hasTcvn3 && hasVni ? "TCVN3 và VNI" : (hasTcvn3 ? "TCVN3" : "VNI");
            // A few names are enough to tell the user which text is meant.
            string names = string.Join(", ", fonts.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Take(4).ToArray());

            string message = "Văn bản còn chữ gõ bằng bảng mã cũ " + encodings + " (phông " + names + "). " +
                             "Định dạng lúc này sẽ làm hỏng chữ tiếng Việt, nên V-Format đã giữ nguyên văn bản. " +
                             "Hãy chuyển văn bản sang bảng mã Unicode" +
                             (hasTcvn3 ? " (chức năng Chuyển Mã Unicode chuyển được chữ TCVN3)" : "") +
                             " rồi chuẩn hóa lại.";

            RulePackType rulePack = forcedRulePack ?? _ruleEngine.ActiveProfile.RulePack;
            return FormattingResult.NotApplied(rulePack, message, false);
        }

        // ==========================================
        // TÊN LOẠI VĂN BẢN & TRÍCH YẾU
        // ==========================================

        /// <summary>
        /// Chuẩn hóa Tên loại văn bản (QUYẾT ĐỊNH, BÁO CÁO, KẾ HOẠCH...) và Trích yếu ngay dưới: chuẩn hóa
        /// khoảng trắng của dòng tên loại, định dạng tên loại và các dòng trích yếu theo profile, và
        /// bảo đảm có dòng kẻ ngắn dưới trích yếu. Công văn (trích yếu "V/v...") thuộc khối Tiêu đề
        /// Đầu trang nên không được xử lý ở đây. Returns false when no document title is found.
        /// </summary>
        /// <param name="bodyPassFollows">True in the full standardization, where FormatAllParagraphs
        /// runs next and styles the title and its continuation lines by role; the title text and
        /// the separator are still handled here. False for the standalone button, which styles the
        /// title and abstract itself.</param>
        private bool StandardizeTitleAndAbstract(Word.Document doc, RulePackType rulePack, bool bodyPassFollows)
        {
            if (doc == null) return false;

            ProfileModel profile = _ruleEngine.ActiveProfile;
            if (profile == null || profile.RulePack != rulePack)
            {
                _ruleEngine.SetActiveProfile(rulePack);
                profile = _ruleEngine.ActiveProfile;
            }

            TitleAbstractData data = ComponentDataExtractor.ExtractTitleAbstractData(doc);
            if (data.IsDispatch || string.IsNullOrEmpty(data.DocumentType)) return false;

            // Collapses stray spaces in the title line and splits a title typed with a manual line
            // break into two paragraphs, so the title is looked up again afterwards.
            NormalizeDocumentTypeParagraph(doc);

            int titleIndex = FindTitleParagraphIndex(doc);
            if (titleIndex == 0) return false;

            Word.Paragraph titlePara = doc.Paragraphs[titleIndex];
            string titleText = CleanParagraphText(titlePara.Range.Text);

            // The abstract follows the title: at most four lines within the five paragraphs that
            // ComponentDataExtractor reads, ending where the paragraph pass ends the title frame,
            // or at an existing separator line.
            var abstractParas = new List<Word.Paragraph>();
            Word.Paragraph separatorPara = null;
            bool sentenceCaseSeen = false;
            int count = doc.Paragraphs.Count;
            for (int j = titleIndex + 1; j <= Math.Min(count, titleIndex + 5); j++)
            {
                Word.Paragraph p = doc.Paragraphs[j];
                if (p.Range.Tables.Count > 0) break;
                string text = CleanParagraphText(p.Range.Text);
                if (text.Length == 0) continue;

                if (HeaderRebuilder.IsSeparatorLine(text) || HeaderRebuilder.IsAsteriskLine(text))
                {
                    separatorPara = p;
                    break;
                }
                if (abstractParas.Count >= 4 || IsTitleFrameEnd(p, text)) break;

                // An upper-case line after a sentence-case abstract line is the issuing authority
                // of a decision ("CHỦ TỊCH ỦY BAN NHÂN DÂN ..."), not part of the abstract.
                bool upper = text == text.ToUpper(System.Globalization.CultureInfo.CurrentCulture) && Regex.IsMatch(text, @"\p{L}");
                if (upper && sentenceCaseSeen) break;
                if (!upper) sentenceCaseSeen = true;

                abstractParas.Add(p);
            }

            if (!bodyPassFollows)
            {
                StyleTitleParagraph(titlePara, profile, SemanticRole.DocumentType, titleText);
                foreach (Word.Paragraph p in abstractParas)
                {
                    StyleTitleParagraph(p, profile, SemanticRole.SubjectExcerpt, titleText);
                    // "(Kèm theo Quyết định số ...)" lines are upright bold off, italic on, as the
                    // paragraph pass formats them.
                    if (SignatureRebuilder.IsAttachedDecisionIndicatorLine(CleanParagraphText(p.Range.Text)))
                    {
                        p.Range.Font.Bold = 0;
                        p.Range.Font.Italic = -1;
                    }
                }
            }

            // A title with an abstract gets the short line under the abstract, unless one is
            // already there as text or as a drawn line.
            if (separatorPara == null && abstractParas.Count > 0)
            {
                Word.Paragraph lastAbstract = abstractParas[abstractParas.Count - 1];
                if (!HasDrawnSeparator(doc, lastAbstract))
                {
                    Word.Range inserted = InsertSeparatorParagraph(doc, lastAbstract, TitleSeparatorText(profile));
                    separatorPara = inserted.Paragraphs[1];
                    ComReleaser.Release(ref inserted);
                }
            }
            if (separatorPara != null)
            {
                AddTitleSeparator(profile, separatorPara);
            }

            return true;
        }

        /// <summary>
        /// Index of the document-title paragraph among the first 25 paragraphs outside tables, the
        /// range ComponentDataExtractor reads, or 0. The title must pass both the extractor's test
        /// and the paragraph pass's IsLikelyDocumentTitle, so a body sentence that starts with a
        /// document type ("Quyết định này có hiệu lực...") is not taken. A legal ground ends the
        /// search, as in DetectPrimaryDocumentType.
        /// </summary>
        private static int FindTitleParagraphIndex(Word.Document doc)
        {
            int limit = Math.Min(doc.Paragraphs.Count, 25);
            for (int i = 1; i <= limit; i++)
            {
                Word.Paragraph p = doc.Paragraphs[i];
                if (p.Range.Tables.Count > 0) continue;
                string text = CleanParagraphText(p.Range.Text);
                if (text.Length == 0) continue;
                if (RegexPatterns.LegalGround.IsMatch(text)) break;
                if (HeaderRebuilder.IsDocumentTitle(text) && IsLikelyDocumentTitle(text, i, false)) return i;
            }
            return 0;
        }

        /// <summary>
        /// The tests with which FormatAllParagraphs closes a title frame: a legal ground, a
        /// numbered heading, a trailing colon, or a body boundary.
        /// </summary>
        private static bool IsTitleFrameEnd(Word.Paragraph p, string text)
        {
            string upper = ConvertToUnsigned(text).ToUpperInvariant();
            if (upper.StartsWith("CAN CU") || RegexPatterns.LegalGround.IsMatch(text)) return true;
            if (IsRomanNumeralHeading(text) || IsClauseHeading(text) || IsLetterHeading(text)) return true;
            if (text.EndsWith(":")) return true;
            return IsAbstractBodyBoundary(p, text);
        }

        /// <summary>
        /// True when a line shape is anchored at the last abstract line or at a blank paragraph
        /// right below it: the document already draws its separator.
        /// </summary>
        private static bool HasDrawnSeparator(Word.Document doc, Word.Paragraph lastAbstract)
        {
            try
            {
                var ranges = new List<Word.Range> { lastAbstract.Range };
                Word.Paragraph next = lastAbstract.Next();
                if (next != null && next.Range.Tables.Count == 0 && CleanParagraphText(next.Range.Text).Length == 0)
                    ranges.Add(next.Range);

                foreach (Word.Shape sh in doc.Shapes)
                {
                    // Office's line type (msoLine), the value HeaderRebuilder tests.
                    if (sh.Type != HeaderRebuilder.MsoShapeTypeLine) continue;
                    int anchor = sh.Anchor.Start;
                    foreach (Word.Range r in ranges)
                    {
                        if (anchor >= r.Start && anchor < r.End) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Title or abstract line in the profile's style, with the borders and underline that the
        /// paragraph pass also clears from these lines.
        /// </summary>
        private static void StyleTitleParagraph(Word.Paragraph p, ProfileModel profile, SemanticRole role, string documentType)
        {
            try
            {
                ComponentStyle style = DocumentStyleResolver.Resolve(profile, role, documentType);
                ParagraphFormatter.FormatParagraph(p, style, profile.Typography);
                p.Range.ParagraphFormat.Borders.Enable = 0;
                foreach (Word.Border b in p.Borders)
                {
                    try { b.LineStyle = Word.WdLineStyle.wdLineStyleNone; } catch { }
                }
                p.Range.Font.Underline = Word.WdUnderline.wdUnderlineNone;
            }
            catch { }
        }

        // ==========================================
        // MẪU VĂN BẢN ĐỂ NHẬN DIỆN RULE PACK
        // ==========================================

        /// <summary>
        /// Lấy mẫu văn bản đại diện từ tài liệu để nhận diện Rule Pack (Lấy tối đa 2500 ký tự đầu).
        /// </summary>
        private string GetDocumentSampleText(Word.Document doc)
        {
            try
            {
                // The sample is the first 2500 characters, or the whole content when it is
                // shorter. For example, a document whose Content.End is 800 yields range 0 to 800.
                Word.Range r = doc.Range(0, System.Math.Min(doc.Content.End, 2500));
                string text = r.Text;
                ComReleaser.Release(ref r);
                return text ?? "";
            }
            catch
            {
                // Any COM failure gives an empty sample, and detection then works from empty text.
                return "";
            }
        }

        // ==========================================
        // BIỂU THỨC CHÍNH QUY RIÊNG CỦA CÔNG CỤ
        // ==========================================

        /// <summary>
        /// Spaces (or no-break spaces) right before , . ; : ! ? or ")". The match is the spaces
        /// alone, so the punctuation sits at Index + Length. A dot that begins "..." is not
        /// punctuation here, so "ngày ... tháng" and "Số: .../QĐ" keep their blanks.
        /// </summary>
        private static readonly Regex SpaceBeforePunct = new Regex(
            @"[ \u00A0]+(?=[,;:!?)]|\.(?!\.))",
            RegexOptions.Compiled);

        /// <summary>Spaces right after "(". The match is the spaces alone.</summary>
        private static readonly Regex SpaceAfterOpenParen = new Regex(
            @"(?<=\()[ \u00A0]+",
            RegexOptions.Compiled);

        /// <summary>A run of two or more spaces; the caller keeps the first one.</summary>
        private static readonly Regex MultiSpaceRun = new Regex(
            @"[ \u00A0]{2,}",
            RegexOptions.Compiled);

        /// <summary>
        /// Lead-in sentence: ends with a colon after a phrase that announces a list, such as "như
        /// sau:", "sau đây:", "gồm:", "bao gồm:", "cụ thể:" ("Các sở thực hiện các nội dung sau:").
        /// A short label before a colon ("Nhiệm vụ:") does not match.
        /// </summary>
        private static readonly Regex LeadInEnding = new Regex(
            @"(?<![\p{L}\p{M}])(?:như\s+sau|sau\s+đây|dưới\s+đây|như|sau|gồm(?:\s+có)?|bao\s+gồm|cụ\s+thể(?:\s+là)?)\s*:\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Multi-level number at the start of a line ("1.2", "1.2.1.") followed by a space. Group 1
        /// is the dotted number; the match also takes the blanks after it, so Replace leaves the
        /// text and Length covers the marker.
        /// </summary>
        private static readonly Regex YouthMultiLevelNumber = new Regex(
            @"^\s*(\d{1,2}(?:\.\d{1,2})+)\.?(?=\s|$)[ \t\u00A0]*",
            RegexOptions.Compiled);

        /// <summary>
        /// A list marker at the start of the paragraph with a letter right after it and no space:
        /// "1.Nội dung", "1.2.Nội dung", "a)Nội dung", "II.NHIỆM VỤ", "-Nội dung". The match is the
        /// marker alone, so the space goes in at Length.
        /// </summary>
        private static readonly Regex MissingSpaceAfterMarker = new Regex(
            @"^(?:\d{1,2}(?:\.\d{1,2})*[.)]|[a-zA-ZđĐ]\)|[IVX]{1,4}\.(?=\p{Lu})|[-+•])(?=\p{L})",
            RegexOptions.Compiled);

        /// <summary>
        /// "Căn cứ [vào]" followed by the name of a legal document, so the next letter is the start
        /// of a title and is capitalised ("Căn cứ Luật...", "Căn cứ Nghị định..."). Words that are
        /// also ordinary wording ("quy định", "kế hoạch", "văn bản"...) count only with "số" after
        /// them ("Căn cứ Kế hoạch số 12/KH-UBND").
        /// </summary>
        private static readonly Regex LegalGroundDocTypeAfterCanCu = new Regex(
            @"^\s*(?:-\s*)?Căn\s+cứ\s+(?:vào\s+)?(?:" +
            @"(?:Hiến\s+pháp|Bộ\s+luật|Luật|Pháp\s+lệnh|Nghị\s+định|Nghị\s+quyết|Quyết\s+định|Thông\s+tư(?:\s+liên\s+tịch)?|Chỉ\s+thị|Quy\s+chế|Điều\s+lệ)\b" +
            @"|(?:Lệnh|Quy\s+định|Kế\s+hoạch|Kết\s+luận|Hướng\s+dẫn|Thông\s+báo|Công\s+văn|Công\s+điện|Chương\s+trình|Đề\s+án|Phương\s+án|Tờ\s+trình|Báo\s+cáo|Biên\s+bản|Văn\s+bản|Hợp\s+đồng)\s+số\b)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The "Điều 5." head of an article line; the rest of the line is the article's body text.
        /// </summary>
        private static readonly Regex ArticleContentPrefix = new Regex(
            @"^\s*Điều\s+\d+[a-zđ]?\s*[.:]\s*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Proposal line after the legal grounds of a decision: "Theo đề nghị của ...", "Xét đề
        /// nghị của ...", "Xét Tờ trình số ...".
        /// </summary>
        private static readonly Regex ProposalLine = new Regex(
            @"^\s*(?:[-–]\s*)?(?:Theo|Xét|Trên\s+cơ\s+sở)\s+(?:đề\s+nghị|đề\s+xuất|tờ\s+trình|ý\s+kiến)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
