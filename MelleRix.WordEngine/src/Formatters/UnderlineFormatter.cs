/*
 * Applies per-paragraph underline and separator rules to a Word document through the interop
 * object model. ApplyUnderlineRule is the entry point. Depending on the rule type, it strips
 * underlines, underlines the whole paragraph, rewrites an existing separator paragraph below the
 * line, or inserts a centred "-----" line before a section heading. CreateSolidSeparator builds
 * the separator text, IsSeparator recognises it and FormatSeparatorParagraph styles it, so
 * rewritten separators share one font, spacing and alignment. Every Word call sits in a try/catch
 * that swallows errors, so a paragraph Word refuses to change is left as it is and processing
 * continues.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.Enums;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine.Formatters
{
    /// <summary>
    /// Áp dụng quy tắc gạch dưới và dòng kẻ ngang cho đoạn văn.
    /// Kỹ thuật: thay border bottom của paragraph bằng một paragraph separator riêng, căn giữa,
    /// gồm 5-25 ký tự Em Dash (—), hoặc dòng "-----" trước phần nội dung.
    /// </summary>
    public static class UnderlineFormatter
    {
        public static void ApplyUnderlineRule(Paragraph p, UnderlineRuleType rule)
        {
            if (p == null) return;
            
            // "Giữ nguyên" hoặc không Tự nhận diện -> Xoá sạch gạch dưới (Strip manual underline & border)
            if (rule == UnderlineRuleType.None)
            {
                // The None branch runs before the empty-text check, so it also clears empty
                // paragraphs. It turns off character underline, then the paragraph border switch,
                // then the bottom border explicitly.
                try
                {
                    p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                    p.Range.ParagraphFormat.Borders.Enable = 0;
                    p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone;
                }
                catch { }
                return;
            }

            // Kept in a local only for the text check, so the finally block can release it
            // whichever branch is taken.
            Microsoft.Office.Interop.Word.Range range = null;
            try
            {
                range = p.Range;
                // Range.Text ends with the paragraph mark, and Trim removes it along with
                // surrounding whitespace. A paragraph holding only a mark and spaces therefore
                // counts as empty, and no rule is applied.
                string txt = range.Text != null ? range.Text.Trim() : "";
                if (string.IsNullOrEmpty(txt)) return;

                switch (rule)
                {
                    // BodyText underlines every character and removes the bottom border, leaving
                    // the font underline as the only line.
                    case UnderlineRuleType.BodyText:
                        // Gạch chân 100% câu: Dùng Font Underline
                        p.Range.Font.Underline = WdUnderline.wdUnderlineSingle;
                        try { p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                        break;
                        
                    case UnderlineRuleType.MiddleOneThird:
                        UnderlineMiddleOneThirdToHalf(p);
                        try { p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                        break;
                        
                    // This rule leaves p's own underline and borders untouched; it can only add a
                    // "-----" paragraph after p.
                    case UnderlineRuleType.TrustworthyFiveDashes:
                        EnsureFiveDashes(p);
                        break;
                        
                    default:
                        try { p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                        break;
                }
            }
            catch { }
            finally
            {
                // Also runs after the early return for empty text; Release skips a null range and
                // nulls the local.
                ComReleaser.Release(ref range);
            }
        }

        /// <summary>
        /// Tạo chuỗi kẻ ngang đặc bằng ký tự Em Dash (—). 
        /// Em Dash nằm trên cùng dòng, kích thước tùy thuộc vào targetCharCount (giới hạn 5-25).
        /// </summary>
        public static string CreateSolidSeparator(int targetCharCount = 7)
        {
            // Clamps the length to 5..25: a request for 3 gives five dashes, a request for 40
            // gives twenty-five.
            if (targetCharCount < 5) targetCharCount = 5;
            if (targetCharCount > 25) targetCharCount = 25;
            return new string('—', targetCharCount);
        }

        /// <summary>
        /// Bỏ gạch dưới và border của dòng; nếu paragraph kế tiếp là separator thì ghi lại separator
        /// dài khoảng 35% phần CÓ CHỮ của dòng (bỏ dấu cách/tab/xuống dòng ở 2 đầu), trong khoảng 7-16 ký tự.
        /// </summary>
        public static void UnderlineMiddleOneThirdToHalf(Paragraph p)
        {
            if (p == null) return;
            try
            {
                p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                try { p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }

                // Carriage returns, line feeds and bell characters are stripped before trimming,
                // so a paragraph mark or table cell marker does not count towards the length.
                string raw = p.Range.Text ?? "";
                string content = raw.Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                if (content.Length == 0) return;

                // Chiều dài thanh gạch 35% số chữ của câu
                int targetLen = Math.Max(7, Math.Min(16, (int)Math.Round(content.Length * 0.35)));
                string separatorText = CreateSolidSeparator(targetLen);

                // Only a separator paragraph directly after p is rewritten. If the next paragraph
                // is missing or is not a separator, nothing is inserted, and p is left with no
                // underline at all.
                Paragraph next = p.Next();
                if (next != null)
                {
                    string nextText = (next.Range.Text ?? "")
                        .Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                    if (IsSeparator(nextText))
                    {
                        // Paragraph separator — GHI TEXT ĐẶC, bold + căn giữa.
                        next.Range.Text = separatorText + "\r";
                        FormatSeparatorParagraph(next);
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites a following separator the same way, with a caller-chosen length clamped to
        /// 5..25 by CreateSolidSeparator. When no separator follows, it inserts a new one instead
        /// of doing nothing.
        /// </summary>
        public static void EnsureSolidSeparator(Paragraph p, int charCount = 7)
        {
            if (p == null) return;
            try
            {
                p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                Paragraph next = p.Next();
                string separatorText = CreateSolidSeparator(charCount);
                if (next != null)
                {
                    string nxt = (next.Range.Text ?? "").Trim();
                    if (IsSeparator(nxt))
                    {
                        next.Range.Text = separatorText + "\r";
                        FormatSeparatorParagraph(next);
                        return;
                    }
                }

                // Nếu chưa có separator -> Tạo paragraph mới bên dưới
                Microsoft.Office.Interop.Word.Range insertRange = p.Range;
                // Collapsing to the end of p's range places the insertion point just after p's
                // paragraph mark. The text and its \r therefore become a paragraph of their own
                // between p and whatever followed, and the formatting below applies to that
                // inserted text.
                insertRange.Collapse(WdCollapseDirection.wdCollapseEnd);
                insertRange.Text = separatorText + "\r";

                // Format bold cho separator paragraph
                insertRange.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                insertRange.ParagraphFormat.FirstLineIndent = 0f;
                insertRange.ParagraphFormat.LeftIndent = 0f;
                insertRange.ParagraphFormat.RightIndent = 0f;
                insertRange.ParagraphFormat.SpaceBefore = 0f;
                insertRange.ParagraphFormat.SpaceAfter = 2f;
                insertRange.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                insertRange.Font.Name = "Times New Roman";
                insertRange.Font.Size = 10f;
                insertRange.Font.Bold = -1; // wdTrue — BOLD
                insertRange.Font.Italic = 0; // wdFalse
                insertRange.Font.Underline = WdUnderline.wdUnderlineNone;
                try { insertRange.ParagraphFormat.Borders.Enable = 0; } catch { }
            }
            catch { }
        }

        /// <summary>
        /// True only when the text has at least two characters and consists solely of the listed
        /// dash, underscore, equals, asterisk, tilde and space characters. For example, "--" and "-
        /// - -" pass, a lone "-" fails on length, and "---a" fails because "a" remains.
        /// </summary>
        private static bool IsSeparator(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Separator: chỉ chứa ký tự gạch/dash/underscore/space → không có chữ cái gì
            string stripped = text
                .Replace("-", "").Replace("_", "").Replace("=", "")
                .Replace("*", "").Replace("—", "").Replace("–", "")
                .Replace("―", "").Replace("─", "").Replace("~", "")
                .Replace(" ", "");
            return stripped.Length == 0 && text.Length >= 2;
        }

        /// <summary>
        /// Định dạng paragraph separator: Times New Roman, BOLD, size 10, căn giữa,
        /// KHÔNG gạch chân, KHÔNG kẻ ngang border.
        /// </summary>
        private static void FormatSeparatorParagraph(Paragraph p)
        {
            try
            {
                p.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                p.Range.ParagraphFormat.FirstLineIndent = 0f;
                p.Range.ParagraphFormat.LeftIndent = 0f;
                p.Range.ParagraphFormat.RightIndent = 0f;
                p.Range.ParagraphFormat.SpaceBefore = 0f;
                p.Range.ParagraphFormat.SpaceAfter = 2f;
                p.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                p.Range.Font.Name = "Times New Roman";
                p.Range.Font.Size = 10f;
                p.Range.Font.Bold = -1; // wdTrue => ĐẬM
                p.Range.Font.Italic = 0; // wdFalse
                p.Range.Font.Underline = WdUnderline.wdUnderlineNone; // KHÔNG gạch chân
                try { p.Range.ParagraphFormat.Borders.Enable = 0; } catch { }
                // Xóa mọi border (bottom + top + left + right) để không còn kẻ ngang
                foreach (Border b in p.Borders)
                {
                    try { b.LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Nếu theo sau là phần "I.", "1.", "Căn cứ" hoặc "Điều" -> Bổ sung dòng kẻ "-----" căn giữa.
        /// </summary>
        private static void EnsureFiveDashes(Paragraph p)
        {
            try
            {
                Paragraph next = p.Next();
                if (next == null) return;

                // Only the paragraph directly after p is inspected. If it already contains five
                // hyphens, spaced or not, no second line is added.
                string t = (next.Range.Text ?? "").Trim();
                // Nếu đã có dashes rồi thì bỏ qua
                if (t.Contains("- - - - -") || t.Contains("-----")) return;
                
                // Upper-casing lets lower-case headings match, and both accented and unaccented
                // spellings are listed. StartsWith is a prefix test, so "I." and "1." do not match
                // "II." or "10.".
                string u = t.ToUpperInvariant();
                bool looksLikeSection = u.StartsWith("I.") || u.StartsWith("1.") || 
                                        u.StartsWith("CĂN CỨ") || u.StartsWith("CAN CU") || 
                                        u.StartsWith("ĐIỀU") || u.StartsWith("DIEU");
                if (looksLikeSection)
                {
                    Microsoft.Office.Interop.Word.Range insertRange = p.Range;
                    insertRange.Collapse(WdCollapseDirection.wdCollapseEnd);
                    // As in EnsureSolidSeparator, the new paragraph lands between p and the
                    // heading paragraph.
                    insertRange.Text = "-----\r";
                    
                    // Format for '-----':
                    insertRange.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                    insertRange.ParagraphFormat.FirstLineIndent = 0f;
                    insertRange.ParagraphFormat.SpaceBefore = 2f;
                    insertRange.ParagraphFormat.SpaceAfter = 6f;
                    insertRange.Font.Name = "Times New Roman";
                    insertRange.Font.Size = 14f;
                    insertRange.Font.Bold = -1; // wdTrue
                    insertRange.Font.Underline = WdUnderline.wdUnderlineNone;
                }
            }
            catch { }
        }
    }
}
