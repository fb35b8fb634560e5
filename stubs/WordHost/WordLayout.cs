/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Where Word would lay the text out, the stand-in follows one simple, fixed page rule:
 *
 *   - A page holds 40 lines. A line holds 80 characters; a longer paragraph wraps every 80
 *     characters. Fonts, sizes, spacing and margins don't change this.
 *   - Each paragraph takes at least one line; a line break ("\v") or column break starts a new line.
 *   - A table row takes as many lines as its tallest cell (each cell paragraph counted as above).
 *   - A manual page break ("\f") starts a new page after it. A section break starts a new page
 *     unless the section after it starts continuous (even/odd page starts skip to that parity).
 *     A paragraph that holds nothing but a section break takes no line: the break ends the line
 *     before it (so a break put at the top of a page doesn't leave that page blank).
 *   - Positions on the page: vertical = top margin + line × (text height / 40); horizontal =
 *     left margin + left indent (+ first-line indent on a paragraph's first line) + column ×
 *     (text width / 80), plus the widths of the cells before it in a table row.
 *
 * Page counts, GoTo page, Information and ComputeStatistics all come from this rule, and so do
 * PAGE and NUMPAGES field results (with each section's page numbering).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    internal static class WordLayout
    {
        public const int LinesPerPage = 40, CharsPerLine = 80;

        internal sealed class Layout
        {
            /// <summary>For each position 0..Length: page (from 1), line on the page (from 0), column (from 0).</summary>
            public int[] Page, Line, Col;
            public int Pages;
            /// <summary>The first position of each line, in the order the lines are met.</summary>
            public readonly List<int> LineStarts = new List<int>();
            private readonly List<long> _lineKeys = new List<long>();
            private readonly HashSet<long> _seen = new HashSet<long>();

            public Layout(int n)
            {
                Page = new int[n + 1];
                Line = new int[n + 1];
                Col = new int[n + 1];
            }

            public void Set(int i, int page, int line, int col)
            {
                Page[i] = page;
                Line[i] = line;
                Col[i] = col;
                long key = Key(i);
                if (_seen.Add(key))
                {
                    _lineKeys.Add(key);
                    LineStarts.Add(i);
                }
            }

            private long Key(int i) => Page[i] * 100000L + Line[i];

            public int PageStart(int page)
            {
                for (int i = 0; i < Page.Length - 1; i++) if (Page[i] >= page) return i;
                for (int i = 0; i < Page.Length - 1; i++) if (Page[i] == Pages) return i;
                return 0;
            }

            public int LineNumber(int pos) => _lineKeys.IndexOf(Key(pos)) + 1;
        }

        public static Layout Of(Story s)
        {
            int n = s.Length;
            var layout = new Layout(n);
            StoryIndex idx = s.Index;
            var sections = idx.Sections;
            int page = 1, line = 0, col = 0, lastPage = 1, lastLine = 0;

            void Normalize()
            {
                if (line < LinesPerPage) return;
                page += line / LinesPerPage;
                line %= LinesPerPage;
            }

            int i = 0;
            while (i < n)
            {
                CellData cell = s.Info[i].Cell;
                if (cell != null && idx.TableSpans.TryGetValue(cell.Table, out Span table))
                {
                    foreach (RowData row in cell.Table.Rows)
                    {
                        int top = line, rowLines = 1;
                        foreach (CellData c in row.Cells)
                        {
                            if (!idx.Cells.TryGetValue(c, out Span cs)) continue;
                            int l = 0, cc = 0;
                            for (int j = cs.Start; j < cs.End; j++)
                            {
                                char ch = s[j];
                                if (cc >= CharsPerLine && ch != '\r' && ch != '\a') { l++; cc = 0; }
                                int at = top + l;
                                layout.Set(j, page + at / LinesPerPage, at % LinesPerPage, cc);
                                bool cellEnd = ch == '\r' && j + 1 < cs.End && s[j + 1] == '\a';
                                if ((ch == '\r' && !cellEnd) || ch == '\v') { l++; cc = 0; }
                                else if (ch != '\a' && ch != '\r') cc++;
                            }
                            rowLines = Math.Max(rowLines, l + 1);
                        }
                        line = top + rowLines - 1;
                        Normalize();
                        lastPage = page;
                        lastLine = line;
                        line++;
                        Normalize();
                    }
                    for (int j = i; j < table.End; j++)
                        if (layout.Page[j] == 0) layout.Set(j, page, line, 0);
                    i = table.End;
                    continue;
                }

                char c0 = s[i];
                bool loneBreak = c0 == '\f' && s.Info[i].Tag is SectionData && (i == 0 || s.IsMark(i - 1) || s[i - 1] == '\a');
                if (loneBreak) { page = lastPage; line = lastLine; col = 0; }
                if (col >= CharsPerLine && c0 != '\r') { line++; col = 0; Normalize(); }
                layout.Set(i, page, line, col);
                lastPage = page;
                lastLine = line;
                if (c0 == '\r' || c0 == '\v' || c0 == '\u000E') { line++; col = 0; }
                else if (c0 == '\f')
                {
                    WdSectionStart start = WdSectionStart.wdSectionNewPage;
                    if (s.Info[i].Tag is SectionData sd)
                    {
                        int k = sections.FindIndex(x => x.Key == sd);
                        if (k >= 0 && k + 1 < sections.Count) start = sections[k + 1].Key.Setup.SectionStart;
                    }
                    if (start == WdSectionStart.wdSectionContinuous) { line++; col = 0; }
                    else
                    {
                        page++;
                        line = 0;
                        col = 0;
                        if (start == WdSectionStart.wdSectionOddPage && page % 2 == 0) page++;
                        if (start == WdSectionStart.wdSectionEvenPage && page % 2 == 1) page++;
                    }
                }
                else col++;
                Normalize();
                i++;
            }
            if (n > 0)
            {
                layout.Page[n] = layout.Page[n - 1];
                layout.Line[n] = layout.Line[n - 1];
                layout.Col[n] = layout.Col[n - 1];
            }
            else layout.Set(0, 1, 0, 0);
            layout.Pages = layout.Page[n];
            return layout;
        }

        private static PageSetupData SetupAt(Story s, int pos)
        {
            if (s.Type == WdStoryType.wdMainTextStory) return s.Index.Sections[s.Index.SectionAt(pos)].Key.Setup;
            var sections = new WordRange(s, pos, pos).SectionsIn();
            return (sections.FirstOrDefault() ?? s.Doc.State.LastSection).Setup;
        }

        /// <summary>The page a header or footer shows first (its section's first page), else 1.</summary>
        private static int FirstPageOf(WordDocument d, SectionData sec)
        {
            Story main = d.State.Main;
            var span = main.Index.Sections.FirstOrDefault(x => x.Key == sec);
            return span.Key == null ? 1 : Of(main).Page[span.Value.Start];
        }

        public static object Information(Story s, int start, int end, WdInformation type)
        {
            Layout layout = Of(s);
            bool main = s.Type == WdStoryType.wdMainTextStory;
            int pos = Math.Min(start, s.Length);
            int active = end > start ? end - 1 : end;
            int pageOfPos = main ? layout.Page[active] : FirstPageOf(s.Doc, s.Owner as SectionData);
            PageSetupData setup = SetupAt(s, pos);
            float lineHeight = setup.TextHeight / LinesPerPage;
            switch ((int)type)
            {
                case 1: return PageLabel(s.Doc, pageOfPos);
                case 2: return main ? s.Index.SectionAt(pos) + 1 : WordSection.IndexOf(s.Doc, s.Owner as SectionData) + 1;
                case (int)WdInformation.wdActiveEndPageNumber: return pageOfPos;
                case 4: return Of(s.Doc.State.Main).Pages;
                case 10: return layout.Line[pos] + 1;
                case (int)WdInformation.wdWithInTable: return pos < s.Length && s.Info[pos].Cell != null;
                case (int)WdInformation.wdVerticalPositionRelativeToPage:
                    if (main) return setup.TopMargin + layout.Line[pos] * lineHeight;
                    if (WordRange.IsHeaderStory(s.Type)) return setup.HeaderDistance + layout.Line[pos] * lineHeight;
                    if (s.Owner is SectionData) return setup.PageHeight - setup.FooterDistance - (layout.Line[s.Length] + 1 - layout.Line[pos]) * lineHeight;
                    if (s.Owner is ShapeData shape) return shape.Top + layout.Line[pos] * lineHeight;
                    return 0f;
                case (int)WdInformation.wdHorizontalPositionRelativeToPage:
                    {
                        float x = setup.LeftMargin + (setup.GutterPos == WdGutterStyle.wdGutterPosLeft ? setup.Gutter : 0f);
                        StoryIndex idx = s.Index;
                        int p = idx.ParaAt(pos);
                        ParaSpan para = idx.Paras[p];
                        ParaProps props = para.Mark >= 0 ? s.Info[para.Mark].Para : null;
                        if (props != null)
                        {
                            x += props.LeftIndent;
                            if (layout.Line[pos] == layout.Line[para.Start] && layout.Page[pos] == layout.Page[para.Start]) x += props.FirstLineIndent;
                        }
                        CellData cell = pos < s.Length ? s.Info[pos].Cell : null;
                        if (cell != null)
                            x += cell.Table.RowLeftIndent + cell.Row.Cells.TakeWhile(c => c != cell).Sum(c => c.Width) + (cell.LeftPadding ?? cell.Table.LeftPadding);
                        if (s.Owner is ShapeData frame) x = frame.Left;
                        return x + layout.Col[pos] * (setup.TextWidth / CharsPerLine);
                    }
                default: return -1;
            }
        }

        public static int Statistic(Story s, int start, int end, WdStatistic statistic)
        {
            string text = s.Slice(start, end);
            switch (statistic)
            {
                case WdStatistic.wdStatisticPages:
                    {
                        if (s.Type != WdStoryType.wdMainTextStory) return 1;
                        Layout layout = Of(s);
                        if (start == 0 && end >= s.Length) return layout.Pages;
                        return layout.Page[Math.Max(start, end - 1)] - layout.Page[start] + 1;
                    }
                case WdStatistic.wdStatisticLines:
                    {
                        if (end <= start) return 0;
                        Layout layout = Of(s);
                        var lines = new HashSet<long>();
                        for (int i = start; i < end; i++) if (s[i] != '\a') lines.Add(layout.Page[i] * 100000L + layout.Line[i]);
                        return lines.Count;
                    }
                case WdStatistic.wdStatisticWords:
                    return text.Split(new[] { ' ', '\t', '\r', '\n', '\a', '\f', '\v', '\u00A0', '\u000E' }, StringSplitOptions.RemoveEmptyEntries).Length;
                case WdStatistic.wdStatisticCharacters:
                    return text.Count(c => !char.IsWhiteSpace(c) && c != '\a' && c != '\u000E');
                case WdStatistic.wdStatisticCharactersWithSpaces:
                    return text.Count(c => c != '\r' && c != '\a' && c != '\f' && c != '\v' && c != '\u000E');
                case WdStatistic.wdStatisticParagraphs:
                    {
                        StoryIndex idx = s.Index;
                        return idx.ParasIn(start, end).Count(p => s.Slice(idx.Paras[p].Start, idx.Paras[p].End).Any(c => !char.IsWhiteSpace(c) && c != '\a'));
                    }
                default: return 0;
            }
        }

        /// <summary>PAGE: the page's number (in a header or footer, its section's first page); NUMPAGES: the page count.</summary>
        public static string FieldResult(Story s, int pos, FieldData field)
        {
            if (s.Doc == null) return "1";
            if (field.Type == WdFieldType.wdFieldNumPages) return Of(s.Doc.State.Main).Pages.ToString(Inv.C);
            if (field.Type != WdFieldType.wdFieldPage) return "";
            if (s.Type == WdStoryType.wdMainTextStory) return PageLabel(s.Doc, Of(s).Page[Math.Min(pos, s.Length)]);
            if (s.Owner is SectionData sec) return PageLabel(s.Doc, FirstPageOf(s.Doc, sec));
            return "1";
        }

        /// <summary>How a page is numbered: each section continues the count unless it restarts, in its own style.</summary>
        public static string PageLabel(WordDocument d, int page)
        {
            Story main = d.State.Main;
            Layout layout = Of(main);
            var sections = main.Index.Sections;
            int number = page, prevFirst = 1, prevStart = 1;
            WdPageNumberStyle style = WdPageNumberStyle.wdPageNumberStyleArabic;
            for (int k = 0; k < sections.Count; k++)
            {
                SectionData sd = sections[k].Key;
                int first = layout.Page[sections[k].Value.Start];
                int startNumber = sd.RestartNumbering ? sd.StartingNumber : k == 0 ? 1 : prevStart + (first - prevFirst);
                if (first <= page)
                {
                    number = startNumber + (page - first);
                    style = sd.NumberStyle;
                }
                prevFirst = first;
                prevStart = startNumber;
            }
            return Format(number, style);
        }

        private static string Format(int n, WdPageNumberStyle style)
        {
            switch (style)
            {
                case WdPageNumberStyle.wdPageNumberStyleUppercaseRoman: return Roman(n);
                case WdPageNumberStyle.wdPageNumberStyleLowercaseRoman: return Roman(n).ToLowerInvariant();
                case WdPageNumberStyle.wdPageNumberStyleUppercaseLetter: return Letters(n);
                case WdPageNumberStyle.wdPageNumberStyleLowercaseLetter: return Letters(n).ToLowerInvariant();
                default: return n.ToString(Inv.C);
            }
        }

        private static string Roman(int n)
        {
            if (n <= 0) return n.ToString(Inv.C);
            var values = new[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            var symbols = new[] { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < values.Length; i++) while (n >= values[i]) { sb.Append(symbols[i]); n -= values[i]; }
            return sb.ToString();
        }

        private static string Letters(int n) => n <= 0 ? n.ToString(Inv.C) : new string((char)('A' + (n - 1) % 26), (n - 1) / 26 + 1);
    }
}
