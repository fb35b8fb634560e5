/*
 * Applies one underline rule per paragraph: it clears underlines and borders, underlines the whole
 * paragraph, rewrites an existing separator line below, or inserts a "-----" line before certain
 * following headings. Separator paragraphs get one fixed formatting: centred, no indents, Times
 * New Roman 10 bold. For header tables, real line shapes are anchored at a paragraph's start and
 * placed below its last wrapped line. Each new shape is checked in the range's WordOpenXML for an
 * anchor with simplePos="1" and is redrawn when one is found. Line widths and wrap counts come
 * from GDI+ text measurement converted to points.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using MelleRix.Core.Enums;

namespace MelleRix.WordEngine.Formatters
{
    /// <summary>
    /// Áp dụng kiểu gạch chân theo rule MelleRix.
    /// Đã ổn định các rule:
    /// - None: xoá gạch dưới, xoá border paragraph, xoá border dưới nếu có
    /// - SolidFullWidth, SolidFullCell: gạch dưới toàn dòng/cell
    /// - SolidOneThirdToHalf: thay dòng kẻ ngang có sẵn phía dưới bằng dải gạch dài khoảng 1/3 số ký tự của dòng
    /// - FiveDashes: chèn dòng "-----" khi đoạn kế tiếp là phần nội dung, không gạch dưới toàn dòng
    /// Các helper phía dưới giữ lại để các builder/hỗ trợ tìm dòng kẻ ngang, không áp dụng thành rule mặc định.
    /// </summary>
    public static partial class UnderlineFormatter
    {
        /// <summary>Apply MelleRix underline rules with normalized behavior.</summary>
        public static void ApplyUnderlineRule(Paragraph p, UnderlineRuleType rule)
        {
            // A null paragraph is ignored, so callers can pass the result of Next() or Previous()
            // without checking it first.
            if (p == null) return;

            // None runs before the empty-text check, so blank paragraphs are still cleared of
            // underline and of every paragraph border, not just the bottom one.
            if (rule == UnderlineRuleType.None)
            {
                try
                {
                    p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                    p.Range.ParagraphFormat.Borders.Enable = 0;
                    p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone;
                }
                catch { }
                return;
            }

            // The range is held in a variable only so that the finally block can release it
            // whichever way the switch exits.
            Range r = null;
            try
            {
                r = p.Range;
                // Blank or whitespace-only paragraphs get no underline work under the other rules,
                // including the bottom-border reset in the default branch.
                var text = r.Text != null ? r.Text.Trim() : "";
                if (string.IsNullOrEmpty(text)) return;

                switch (rule)
                {
                    case UnderlineRuleType.SolidFullWidth:
                    case UnderlineRuleType.SolidFullCell:
                        // Character underline and a bottom border would both draw a line, so the
                        // border is removed to leave one line.
                        p.Range.Font.Underline = WdUnderline.wdUnderlineSingle;
                        try { p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                        break;

                    case UnderlineRuleType.SolidOneThirdToHalf:
                        // The helper only rewrites a separator paragraph that already follows;
                        // when there is none, the paragraph is left without any underline.
                        UnderlineMiddleOneThirdToHalf(p);
                        try { p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                        break;

                    case UnderlineRuleType.FiveDashes:
                        // Unlike the other branches, FiveDashes leaves the paragraph's own
                        // underline and borders unchanged.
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
                // Only the range stored in r is released; any exception thrown by the switch has
                // already been swallowed by this point.
                Interop.ComReleaser.Release(ref r);
            }
        }

        /// <summary>
        /// Builds a run of em dashes with its length clamped to 5..25, so a request of 3 gives five
        /// dashes and one of 40 gives twenty-five.
        /// </summary>
        public static string CreateSolidSeparator(int targetCharCount = 7)
        {
            if (targetCharCount < 5) targetCharCount = 5;
            if (targetCharCount > 25) targetCharCount = 25;

            return new string(EmDash, targetCharCount);
        }
        /// <summary>
        /// Removes the paragraph's own underline and bottom border first, so the only visible mark
        /// left is the separator paragraph that follows it.
        /// </summary>
        public static void UnderlineMiddleOneThirdToHalf(Paragraph p)
        {
            if (p == null) return;

            try
            {
                p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                try { p.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone; } catch { }

                var raw = p.Range.Text ?? "";
                var visible = raw.Replace("\r", "")
                                 .Replace("\n", "")
                                 .Replace("\a", "")
                                 .Trim();

                if (visible.Length == 0) return;

                // Dash count is about 35% of the visible characters, kept within 7..16; Math.Round
                // rounds halves to even, so 30 chars gives 10.5 → 10, 60 gives 21 → 16, and 10
                // gives 3.5 → 4 → 7.
                int count = Math.Max(7, Math.Min(16, (int)Math.Round(visible.Length * 0.35)));
                var replacement = CreateSolidSeparator(count);

                // Không tạo dòng kẻ ngang mới. Chỉ sửa dòng separator có sẵn nếu template có.
                var next = p.Next();
                // Only a following paragraph made of separator characters is touched; any other
                // neighbour leaves the document unchanged.
                if (next != null)
                {
                    var nextVisible = (next.Range.Text ?? "")
                        .Replace("\r", "")
                        .Replace("\n", "")
                        .Replace("\a", "")
                        .Trim();

                    if (IsSeparator(nextVisible))
                    {
                        // The whole paragraph range includes its paragraph mark, so the new text
                        // ends with "\r" to keep the separator as its own paragraph.
                        next.Range.Text = replacement + "\r";
                        FormatSeparatorParagraph(next);
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the separator paragraph after p with a solid em-dash line when one exists, and
        /// otherwise inserts a new separator paragraph right after p.
        /// </summary>
        public static void EnsureSolidSeparator(Paragraph p, int charCount = 7)
        {
            if (p == null) return;

            try
            {
                p.Range.Font.Underline = WdUnderline.wdUnderlineNone;

                var next = p.Next();
                var replacement = CreateSolidSeparator(charCount);

                if (next != null)
                {
                    // Trim also removes the trailing paragraph mark, because "\r" counts as
                    // whitespace.
                    var t = (next.Range.Text ?? "").Trim();
                    if (IsSeparator(t))
                    {
                        next.Range.Text = replacement + "\r";
                        FormatSeparatorParagraph(next);
                        return;
                    }
                }

                // Collapsing the paragraph range to its end puts the insertion point after p's
                // paragraph mark, so the inserted text and its "\r" become a new paragraph between
                // p and the next one.
                var r = p.Range;
                r.Collapse(WdCollapseDirection.wdCollapseEnd);
                r.Text = replacement + "\r";
                // These settings copy FormatSeparatorParagraph, so inserted and rewritten
                // separators look the same.
                r.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                r.ParagraphFormat.FirstLineIndent = 0;
                r.ParagraphFormat.LeftIndent = 0;
                r.ParagraphFormat.RightIndent = 0;
                r.ParagraphFormat.SpaceBefore = 0;
                r.ParagraphFormat.SpaceAfter = 2;
                r.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                r.Font.Name = "Times New Roman";
                r.Font.Size = 10;
                r.Font.Bold = (int)WdTriState.wdTrue;
                r.Font.Italic = (int)WdTriState.wdFalse;
                r.Font.Underline = WdUnderline.wdUnderlineNone;
                try { r.ParagraphFormat.Borders.Enable = 0; } catch { }
            }
            catch { }
        }

        /// <summary>
        /// A paragraph counts as a separator when, once the listed dash, underscore, equals, star,
        /// tilde, box-line and space characters are removed, nothing is left and the trimmed text
        /// had at least two characters: "--" and "- -" match, a single "-" does not.
        /// </summary>
        private static bool IsSeparator(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            var cleaned = text
                .Replace("-", "")
                .Replace("_", "")
                .Replace("=", "")
                .Replace("*", "")
                .Replace("—", "")
                .Replace("–", "")
                .Replace("―", "")
                .Replace("─", "")
                .Replace("~", "")
                .Replace(" ", "");

            return cleaned.Length == 0 && text.Length >= 2;
        }

        /// <summary>
        /// Gives a separator paragraph one fixed look: centred, no indents, 0 pt before and 2 pt
        /// after, single spacing, Times New Roman 10 bold, no italic or underline, and no borders.
        /// </summary>
        private static void FormatSeparatorParagraph(Paragraph p)
        {
            try
            {
                p.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                p.Range.ParagraphFormat.FirstLineIndent = 0;
                p.Range.ParagraphFormat.LeftIndent = 0;
                p.Range.ParagraphFormat.RightIndent = 0;
                p.Range.ParagraphFormat.SpaceBefore = 0;
                p.Range.ParagraphFormat.SpaceAfter = 2;
                p.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                p.Range.Font.Name = "Times New Roman";
                p.Range.Font.Size = 10;
                p.Range.Font.Bold = (int)WdTriState.wdTrue;
                p.Range.Font.Italic = (int)WdTriState.wdFalse;
                p.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                try { p.Range.ParagraphFormat.Borders.Enable = 0; } catch { }
                // Each border is cleared in its own try, so one border that rejects the change
                // does not stop the rest.
                foreach (Border b in p.Borders)
                {
                    try { b.LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Inserts a centred "-----" paragraph after p only when the next paragraph looks like the
        /// start of the body: a leading "I." or "1.", or "CĂN CỨ" or "ĐIỀU", with or without
        /// diacritics.
        /// </summary>
        private static void EnsureFiveDashes(Paragraph p)
        {
            try
            {
                var next = p.Next();
                if (next == null) return;

                var s = (next.Range.Text ?? "").Trim();
                // When the next paragraph already holds five dashes, spaced or not, nothing is
                // inserted, so calling this twice does not add a second line.
                if (s.Contains("- - - - -") || s.Contains("-----"))
                    return;

                var u = s.ToUpperInvariant();
                // The text is upper-cased first, so "Căn cứ" and "điều" also match these prefixes.
                bool isHeaderSecond =
                    u.StartsWith("I.") || u.StartsWith("1.") ||
                    u.StartsWith("CĂN CỨ") || u.StartsWith("CAN CU") ||
                    u.StartsWith("ĐIỀU") || u.StartsWith("DIEU");

                if (isHeaderSecond)
                {
                    var r = p.Range;
                    r.Collapse(WdCollapseDirection.wdCollapseEnd);
                    // As in EnsureSolidSeparator, the text goes in after p's paragraph mark, and
                    // its own "\r" makes it a separate paragraph placed before the heading.
                    r.Text = "-----\r";

                    r.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                    r.ParagraphFormat.FirstLineIndent = 0;
                    r.ParagraphFormat.SpaceBefore = 2;
                    r.ParagraphFormat.SpaceAfter = 6;
                    r.Font.Name = "Times New Roman";
                    r.Font.Size = 14;
                    r.Font.Bold = (int)WdTriState.wdTrue;
                    r.Font.Underline = WdUnderline.wdUnderlineNone;
                }
            }
            catch { }
        }

        // Compatibility helpers retained for existing callers. Horizontal header lines are not applied by default.

        private static void DisableShapeEffects(Shape shape)
        {
            // Each effect is set through late binding inside its own try, so a shape without one
            // of these properties still has the others switched off.
            if (shape == null) return;
            try { dynamic ds = shape; ds.Shadow.Visible = 0; } catch { }
            try { dynamic ds = shape; ds.Reflection.Type = 0; } catch { }
            try { dynamic ds = shape; ds.Glow.Radius = 0; } catch { }
            try { dynamic ds = shape; ds.SoftEdge.Type = 0; } catch { }
        }

        /// <summary>
        /// Does nothing unless a header table is found, then repeats the redraw while any
        /// MelleRix-named shape in it is still anchored with simplePos="1", for at most three
        /// passes.
        /// </summary>
        public static void RepairHeaderLines(Document doc, RulePackType rulePack)
        {
            if (doc == null) return;
            try
            {
                var header = MelleRix.WordEngine.Builders.HeaderRebuilder.FindExistingHeaderTable(doc);
                if (header == null) return;

                // Chỉ sửa khi còn anchor lỗi, tối đa 3 lượt.
                for (int pass = 0; pass < 3; pass++)
                {
                    // The check runs before each pass, so a header with no such shape is returned
                    // from without any redraw.
                    if (!HeaderHasSimplePositionLine(header)) return;

                    // The widths of the first-row cells (1,1) and (1,2) are read again on every
                    // pass.
                    EnsureHeaderShapeLines(header, rulePack,
                        header.Cell(1, 1).Width, header.Cell(1, 2).Width);
                }
            }
            catch { }
        }

        /// <summary>
        /// True nếu header còn bất kỳ shape MelleRix nào có anchor simplePos=1 —
        /// dấu hiệu anchor lỗi, cần sửa.
        /// </summary>
        internal static bool HeaderHasSimplePositionLine(Table tbl)
        {
            try
            {
                var xml = tbl.Range.WordOpenXML ?? "";
                // Each whole <wp:anchor> element is matched in turn; Singleline lets ".*?" span
                // line breaks inside the element's XML.
                foreach (Match m in Regex.Matches(xml, @"<wp:anchor\b[^>]*>.*?</wp:anchor>", RegexOptions.Singleline))
                {
                    // Only shapes whose name starts with "MelleRix_" count, and simplePos="1" must
                    // sit in the anchor's opening tag, which the "^" and "[^>]*" enforce.
                    if (m.Value.Contains("name=\"MelleRix_")
                        && Regex.IsMatch(m.Value, @"^<wp:anchor\b[^>]*simplePos=""1"""))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Vẽ gạch ngang ngay dưới dòng cơ quan (ô 1) bằng đường thẳng thực.
        /// Không dùng Border Paragraph; dòng kẻ bằng ký tự được tô trắng.
        /// </summary>
        private static void DrawAgencyLine(Document doc, Table tbl)
        {
            try
            {
                // Only the first cell of the table is searched, starting at its second paragraph
                // so that a preceding text paragraph always exists.
                var cell = tbl.Cell(1, 1);
                int count = cell.Range.Paragraphs.Count;

                // Tìm dòng kẻ ngang trong cell 1
                for (int i = 2; i <= count; i++)
                {
                    var p = cell.Range.Paragraphs[i];
                    var visible = (p.Range.Text ?? "")
                        .Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();

                    // The first separator-like paragraph decides the outcome; the method returns
                    // after handling it or after rejecting it.
                    if (!MelleRix.WordEngine.Builders.HeaderRebuilder.IsSeparatorLine(visible)) continue;
                    // A star line is kept as typed, and no shape is drawn for it.
                    if (visible.IndexOf('*') >= 0) return; // Không thay dòng kẻ bằng dấu sao

                    // The line is drawn under the paragraph just above the separator, which must
                    // hold real text and not another separator.
                    var textPara = cell.Range.Paragraphs[i - 1];
                    var visibleText = (textPara.Range.Text ?? "")
                        .Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();

                    if (visibleText.Length == 0 || MelleRix.WordEngine.Builders.HeaderRebuilder.IsSeparatorLine(visibleText)) return;

                    // The starting width is the separator's characters measured in the text
                    // paragraph's font; a zero result, or one wider than the content width minus 2
                    // pt, is replaced by 90 pt kept within 30 pt and that limit.
                    float lineW = MeasureTextWidthPt(visible, textPara.Range.Font);
                    float contentW = cell.Width - cell.LeftPadding - cell.RightPadding;
                    // Content width is the cell width minus left and right padding.
                    if (lineW <= 0f || lineW > contentW - 2f)
                        lineW = Math.Max(30f, Math.Min(contentW - 2f, 90f));

                    float longestW = LongestWrappedLineWidth(visibleText,
                        textPara.Range.Font, contentW - 2f);
                    // The width is then kept between one third and one half of the widest wrapped
                    // text line: with a longest line of 180 pt and lineW 50, min(90, 50) = 50 and
                    // max(60, 50) = 60.
                    if (longestW > 0f)
                        lineW = Math.Max(longestW / 3f, Math.Min(longestW / 2f, lineW));

                    // Passing left 0 and right lineW makes the drawn line exactly lineW long,
                    // before any clamping to the cell column.
                    var line = AddParagraphUnderline(doc, textPara, 0f, lineW);

                    // A 0.75 pt black line; setting RGB to 0 gives black.
                    line.Line.Weight = 0.75f;
                    line.Line.ForeColor.RGB = 0;
                    // The "MelleRix_" prefix is what HeaderHasSimplePositionLine looks for when
                    // deciding whether a header needs repair.
                    line.Name = AgencyLineName;
                    DisableShapeEffects(line);

                    // The separator characters stay in the text but are coloured white, so only
                    // the shape shows while the text layout is unchanged.
                    p.Range.Font.Color = WdColor.wdColorWhite; // Chữ gạch ngang text trắng
                    return;
                }
            }
            catch { }
        }

        /// <summary>Line under a paragraph inside a header cell. Retries when Word anchors the new shape with simple positioning.</summary>
        private static Shape AddParagraphUnderline(Document doc, Paragraph paragraph, float left, float right)
        {
            Shape line = null;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // Up to three shapes are drawn; each unsuitable one is deleted before the next
                // attempt.
                line = AddParagraphUnderlineOnce(doc, paragraph, left, right);
                // A unique temporary name lets HasSimplePosition find this exact shape among other
                // anchors in the paragraph's XML.
                var token = "MelleRix_Check_" + Guid.NewGuid().ToString("N");
                try { line.Name = token; }
                catch { return line; }

                // When the shape cannot be renamed or deleted, it is returned as it stands instead
                // of retrying.
                if (!HasSimplePosition(paragraph, token)) return line;
                // On the third attempt the shape is kept even if its anchor still uses simple
                // positioning, so the caller always receives a shape.
                if (attempt == 2) return line;
                try { line.Delete(); }
                catch { return line; }
            }
            return line;
        }

        /// <summary>
        /// Returns the simplePos="1" result for the first anchor element carrying this exact name,
        /// and false when no such anchor is found or reading the XML fails.
        /// </summary>
        internal static bool HasSimplePosition(Paragraph paragraph, string shapeName)
        {
            try
            {
                var xml = paragraph.Range.WordOpenXML ?? "";
                foreach (System.Text.RegularExpressions.Match anchor in
                    System.Text.RegularExpressions.Regex.Matches(xml,
                        @"<wp:anchor\b[^>]*>.*?</wp:anchor>",
                        System.Text.RegularExpressions.RegexOptions.Singleline))
                {
                    // The name is matched with its surrounding quotes, so a name that merely
                    // starts with shapeName does not match.
                    if (!anchor.Value.Contains("name=\"" + shapeName + "\"")) continue;
                    return System.Text.RegularExpressions.Regex.IsMatch(
                        anchor.Value, @"^<wp:anchor\b[^>]*simplePos=""1""");
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Adds a horizontal line anchored at the start of the paragraph and sets its Top just
        /// below the paragraph's last line.
        /// </summary>
        private static Shape AddParagraphUnderlineOnce(Document doc, Paragraph paragraph, float left, float right)
        {
            // A duplicate is collapsed so that the paragraph's own range is not changed.
            var r = paragraph.Range.Duplicate;
            r.Collapse(WdCollapseDirection.wdCollapseStart);

            object anchor = r;
            float size = paragraph.Range.Font.Size;
            // A font size outside (0, 200] is replaced by 14 pt.
            if (size <= 0f || size > 200f) size = 14f;
            // Word's line count is taken as at least 1 and may be raised by the text-based count
            // below.
            int lines = Math.Max(1, paragraph.Range.ComputeStatistics(WdStatistic.wdStatisticLines));

            // Inside a table cell, count the wrapped lines ourselves from the cell's text column
            // and keep the larger of the two counts.
            if (paragraph.Range.Tables.Count > 0)
            {
                var cell = paragraph.Range.Cells[1];
                float column = cell.Width - cell.LeftPadding - cell.RightPadding;
                int visualLines = 0;
                // Manual breaks ((char)11), carriage returns and line feeds split the text into
                // hard lines; each hard line adds at least one visual line, even when empty.
                foreach (var hardLine in (paragraph.Range.Text ?? "").TrimEnd('\r', '\a')
                    .Split(new[] { '\r', '\n', (char)11 }))
                {
                    var current = "";
                    visualLines++;
                    foreach (var word in hardLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var candidate = current.Length == 0 ? word : current + " " + word;
                        // A word moves to a new line only when adding it to a line that already
                        // has words would exceed the column, so one overlong word never adds a
                        // line by itself.
                        if (current.Length > 0 && MeasureTextWidthPt(candidate, paragraph.Range.Font) > column)
                        {
                            visualLines++;
                            current = word;
                        }
                        else current = candidate;
                    }
                }
                lines = Math.Max(lines, visualLines);
            }

            // Single spacing is taken as 1.15 × font size; exact or at-least spacing uses the
            // larger of that and the set value, and multiple spacing scales it by LineSpacing /
            // 12, never below 1.
            float exactLineStep = size * 1.15f;
            var fmt = paragraph.Format;
            if (fmt.LineSpacingRule == Microsoft.Office.Interop.Word.WdLineSpacing.wdLineSpaceExactly ||
                fmt.LineSpacingRule == Microsoft.Office.Interop.Word.WdLineSpacing.wdLineSpaceAtLeast)
                exactLineStep = Math.Max(exactLineStep, fmt.LineSpacing);
            else if (fmt.LineSpacingRule == Microsoft.Office.Interop.Word.WdLineSpacing.wdLineSpaceDouble)
                exactLineStep *= 2f;
            else if (fmt.LineSpacingRule == Microsoft.Office.Interop.Word.WdLineSpacing.wdLineSpace1pt5)
                exactLineStep *= 1.5f;
            else if (fmt.LineSpacingRule == Microsoft.Office.Interop.Word.WdLineSpacing.wdLineSpaceMultiple)
                exactLineStep *= Math.Max(1f, fmt.LineSpacing / 12f);

            // The shape starts at (0,0) with length right − left; Left and Top are set afterwards
            // relative to the chosen frames.
            var line = doc.Shapes.AddLine(0, 0, right - left, 0, anchor);
            line.WrapFormat.Type = WdWrapType.wdWrapNone;
            line.LayoutInCell = (int)WdTriState.wdTrue;
            line.RelativeHorizontalPosition = WdRelativeHorizontalPosition.wdRelativeHorizontalPositionPage;
            line.RelativeVerticalPosition = WdRelativeVerticalPosition.wdRelativeVerticalPositionParagraph;
            line.LockAnchor = (int)WdTriState.wdTrue;
            line.Left = left;
            // Inside a table, horizontal position is taken from the column, and the line is
            // clamped to the cell's text width and centred in it, so a 60 pt line in a 200 pt
            // column gets Left 70.
            if (paragraph.Range.Tables.Count > 0)
            {
                var cell = paragraph.Range.Cells[1];
                line.RelativeHorizontalPosition = WdRelativeHorizontalPosition.wdRelativeHorizontalPositionColumn;
                float column = cell.Width - cell.LeftPadding - cell.RightPadding;
                line.Width = Math.Min(line.Width, column);
                line.Left = Math.Max(0f, (column - line.Width) / 2f);
            }
            // Top is measured from the paragraph: with size 13 at single spacing (step 14.95) and
            // two lines, it is 14.95 + 13 + 5 = 32.95 pt, plus any cell offset.
            line.Top = (lines - 1) * exactLineStep + size + 5f
                       + CompatCellOffset(doc, paragraph);
            return line;
        }

        /// <summary>
        /// Returns 0 unless the paragraph is in a table and the document's compatibility mode is
        /// below 15; only then is an extra vertical offset added.
        /// </summary>
        private static float CompatCellOffset(Document doc, Paragraph paragraph)
        {
            try
            {
                if (doc.CompatibilityMode >= 15 || paragraph.Range.Tables.Count == 0) return 0f;
                // Repagination runs before the page positions are read.
                doc.Repaginate();
                var first = paragraph.Range.Cells[1].Range.Paragraphs[1].Range;
                first.Collapse(WdCollapseDirection.wdCollapseStart);
                var lineRange = paragraph.Range.Duplicate;
                lineRange.Collapse(WdCollapseDirection.wdCollapseStart);
                object rulePoint = lineRange.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdVerticalPositionRelativeToPage);
                object cellTop = first.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdVerticalPositionRelativeToPage);
                // The offset is the distance from the top of the cell's first paragraph down to
                // the start of this paragraph, both read relative to the page.
                float rawPointOffset = Convert.ToSingle(rulePoint) - Convert.ToSingle(cellTop);
                // Only offsets strictly between 0 and 300 pt are used; anything else, or any
                // failure, gives 0.
                float offset = rawPointOffset > 0f && rawPointOffset < 300f ? rawPointOffset : 0f;
                return offset;
            }
            catch { return 0f; }
        }

        /// <summary>Width of the widest word-wrap line, using the same Word font metrics that decide wrapping.</summary>
        internal static float LongestWrappedLineWidth(string text, Microsoft.Office.Interop.Word.Font font, float maxWidth)
        {
            // Space width is found as the difference between "a a" and "aa", so it matches the
            // measuring font.
            float space = MeasureTextWidthPt("a a", font) - MeasureTextWidthPt("aa", font);
            float current = 0, longest = 0;
            foreach (var word in (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                float w = MeasureTextWidthPt(word, font);
                float candidate = current == 0 ? w : current + space + w;
                // A word starts a new line only once the current line has something on it; a
                // single word wider than maxWidth stays on its line.
                if (candidate > maxWidth && current > 0)
                {
                    longest = Math.Max(longest, current);
                    current = w;
                }
                else current = candidate;
            }
            // The widest line, including the last unfinished one, is capped at maxWidth; empty
            // text gives 0.
            return Math.Min(maxWidth, Math.Max(longest, current));
        }

        /// <summary>Measures text width in points with GDI+ typographic metrics.</summary>
        public static float MeasureTextWidthPt(string text, Microsoft.Office.Interop.Word.Font font)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            try
            {
                // Missing font details fall back to 13 pt, Times New Roman and regular style, and
                // each property is read in its own try.
                float sizePt = 13f;
                try { if (font != null && font.Size > 0) sizePt = font.Size; } catch { }
                string face = "Times New Roman";
                try { if (font != null && !string.IsNullOrEmpty(font.Name)) face = font.Name; } catch { }
                System.Drawing.FontStyle style = System.Drawing.FontStyle.Regular;
                try { if (font != null && font.Bold != 0) style |= System.Drawing.FontStyle.Bold; } catch { }
                try { if (font != null && font.Italic != 0) style |= System.Drawing.FontStyle.Italic; } catch { }

                using (var bmp = new System.Drawing.Bitmap(1, 1))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                using (var wf = new System.Drawing.Font(face, sizePt, style, System.Drawing.GraphicsUnit.Point))
                using (var sf = new System.Drawing.StringFormat(System.Drawing.StringFormat.GenericTypographic))
                {
                    var s = g.MeasureString(text, wf, System.Drawing.PointF.Empty, sf);
                    // GenericTypographic drops GDI+ padding; the width is converted to points by
                    // multiplying by 72 and dividing by the graphics DPI.
                    return s.Width * 72f / g.DpiX;
                }
            }
            catch
            {
                // When GDI+ measuring fails, the width is estimated at 5.9 pt per character, so 10
                // characters give 59 pt.
                return text.Length * 5.9f;
            }
        }
        /// <summary>
        /// The character that CreateSolidSeparator repeats.
        /// </summary>
        private const char EmDash = '—';
    }
}
