/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * A document printed as text, to read what the engine did: each section's page setup, headers
 * and footers; each paragraph (numbered as in Document.Paragraphs) with its text, font, size,
 * bold/italic, alignment, indents, spacing and line spacing; tables as rows of cells; shapes,
 * comments and document variables. Lengths are in points, page sizes and margins also in mm.
 * In text: <tab> <br> (line break) <page> (page break) <col> <shy> (optional hyphen) <pic>
 * (inline picture) and {PAGE=3} for a field with its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    public static class WordHostPrinter
    {
        public static string Print(Document document)
        {
            var doc = (WordDocument)document;
            var sb = new StringBuilder();
            Story main = doc.State.Main;
            StoryIndex idx = main.Index;
            WordLayout.Layout layout = WordLayout.Of(main);
            sb.AppendLine("Document \"" + doc.Name + "\": " + idx.Sections.Count + " section(s), " + idx.Paras.Count + " paragraph(s), "
                + idx.Tables.Count + " table(s), " + layout.Pages + " page(s) by the stand-in's page rule");
            int paragraph = 0;
            for (int k = 0; k < idx.Sections.Count; k++)
            {
                SectionData sd = idx.Sections[k].Key;
                Span span = idx.Sections[k].Value;
                sb.AppendLine("Section " + (k + 1) + ": " + Setup(sd));
                for (int i = 0; i < 3; i++)
                {
                    var index = (WdHeaderFooterIndex)(i + 1);
                    if (i == 1 && sd.Setup.DifferentFirstPageHeaderFooter == 0 && sd.Headers[i].Story == null && sd.Footers[i].Story == null) continue;
                    if (i == 2 && sd.Setup.OddAndEvenPagesHeaderFooter == 0 && sd.Headers[i].Story == null && sd.Footers[i].Story == null) continue;
                    HeaderFooter(sb, doc, sd, k, true, index);
                    HeaderFooter(sb, doc, sd, k, false, index);
                }
                var tables = new HashSet<TableData>();
                foreach (int p in idx.ParasIn(span.Start, span.End))
                {
                    if (idx.Paras[p].Start >= span.End) break;
                    paragraph = p + 1;
                    CellData cell = main.Info[idx.Paras[p].Start].Cell;
                    if (cell != null && tables.Add(cell.Table)) sb.AppendLine(TableLine(cell.Table, idx.Tables.IndexOf(cell.Table) + 1));
                    string where = cell == null ? "" : "  R" + cell.RowIndex + "C" + cell.ColumnIndex + " ";
                    sb.AppendLine(where + "P" + paragraph + " " + Paragraph(main, idx.Paras[p]));
                }
            }
            Shapes(sb, doc);
            var comments = doc.State.Comments.OrderBy(c => c.Scope.start).ToList();
            if (comments.Count > 0) sb.AppendLine("Comments:");
            foreach (CommentData c in comments)
            {
                sb.AppendLine("  at " + c.Scope.start + " on \"" + Show(c.Scope.Story, c.Scope.start, c.Scope.end) + "\": \"" + Show(c.Text, 0, c.Text.Length - 1) + "\"");
                foreach (CommentData r in c.Replies) sb.AppendLine("    reply: \"" + Show(r.Text, 0, r.Text.Length - 1) + "\"");
            }
            if (doc.State.Variables.Count > 0) sb.AppendLine("Variables:");
            foreach (var v in doc.State.Variables) sb.AppendLine("  " + v.Key + " = \"" + v.Value + "\"");
            return sb.ToString();
        }

        private static string N(float v) => v.ToString("0.##", Inv.C);
        private static string Mm(float points) => (points / 72f * 25.4f).ToString("0.#", Inv.C);

        private static string Setup(SectionData sd)
        {
            PageSetupData p = sd.Setup;
            string paper = p.PaperSize == WdPaperSize.wdPaperCustom ? "custom" : p.PaperSize.ToString().Replace("wdPaper", "");
            var s = paper + " " + Mm(p.PageWidth) + "x" + Mm(p.PageHeight) + "mm " + (p.Orientation == WdOrientation.wdOrientLandscape ? "landscape" : "portrait")
                + "; margins top " + Mm(p.TopMargin) + " bottom " + Mm(p.BottomMargin) + " left " + Mm(p.LeftMargin) + " right " + Mm(p.RightMargin) + " mm"
                + (p.Gutter != 0 ? " gutter " + Mm(p.Gutter) : "") + "; header " + Mm(p.HeaderDistance) + " footer " + Mm(p.FooterDistance) + " mm"
                + "; starts " + p.SectionStart.ToString().Replace("wdSection", "").ToLowerInvariant()
                + "; numbering " + sd.NumberStyle.ToString().Replace("wdPageNumberStyle", "").ToLowerInvariant()
                + (sd.RestartNumbering ? " from " + sd.StartingNumber : "");
            if (p.MirrorMargins != 0) s += "; mirror margins";
            if (p.DifferentFirstPageHeaderFooter != 0) s += "; different first page";
            if (p.OddAndEvenPagesHeaderFooter != 0) s += "; odd and even pages";
            if (p.Columns.Count > 1) s += "; " + p.Columns.Count + " columns";
            if (p.LineNumberingActive != 0) s += "; line numbers";
            return s;
        }

        private static void HeaderFooter(StringBuilder sb, WordDocument doc, SectionData sd, int k, bool header, WdHeaderFooterIndex index)
        {
            HeaderFooterData slot = sd.Slot(header, index);
            string name = (header ? "Header" : "Footer") + " (" + index.ToString().Replace("wdHeaderFooter", "").ToLowerInvariant() + ")";
            if (k > 0 && slot.LinkToPrevious) return;
            Story s = slot.Story;
            if (s == null || (s.Length <= 1 && !doc.State.Shapes.Any(x => x.Anchor.Story == s))) return;
            StoryIndex idx = s.Index;
            for (int p = 0; p < idx.Paras.Count; p++) sb.AppendLine("  " + name + " P" + (p + 1) + " " + Paragraph(s, idx.Paras[p]));
        }

        private static string TableLine(TableData t, int number)
        {
            string borders = t.Borders.Describe();
            var widths = t.Rows.Count == 0 ? "" : string.Join("/", t.Rows[0].Cells.Select(c => Mm(c.Width)));
            return "T" + number + " " + t.Rows.Count + " row(s) x " + (t.Rows.Count == 0 ? 0 : t.Rows.Max(r => r.Cells.Count)) + " column(s)"
                + (t.Title.Length > 0 ? " title \"" + t.Title + "\"" : "") + "; widths " + widths + " mm"
                + (t.PreferredWidthType != WdPreferredWidthType.wdPreferredWidthAuto ? "; preferred " + N(t.PreferredWidth) + (t.PreferredWidthType == WdPreferredWidthType.wdPreferredWidthPercent ? "%" : "pt") : "")
                + "; borders " + (borders.Length == 0 ? "none" : borders)
                + (t.RowAlignment != WdRowAlignment.wdAlignRowLeft ? "; rows " + t.RowAlignment.ToString().Replace("wdAlignRow", "").ToLowerInvariant() : "")
                + (t.RowLeftIndent != 0 ? "; indent " + N(t.RowLeftIndent) : "")
                + "; padding " + N(t.TopPadding) + "/" + N(t.BottomPadding) + "/" + N(t.LeftPadding) + "/" + N(t.RightPadding);
        }

        /// <summary>"text" — font; alignment; indents; spacing; line spacing; and what else is set.</summary>
        private static string Paragraph(Story s, ParaSpan para)
        {
            int end = para.Mark >= 0 ? para.Mark : para.End;
            string text = "\"" + Show(s, para.Start, end) + "\"";
            if (para.Mark >= 0 && s.Info[para.Mark].Tag is SectionData) text += " <section break>";
            var runs = new List<KeyValuePair<string, string>>();
            for (int i = para.Start; i < end; i++)
            {
                string key = s.Info[i].Font.Key;
                if (runs.Count > 0 && runs[runs.Count - 1].Key == key)
                    runs[runs.Count - 1] = new KeyValuePair<string, string>(key, runs[runs.Count - 1].Value + s[i]);
                else runs.Add(new KeyValuePair<string, string>(key, s[i].ToString()));
            }
            string font = runs.Count == 0 ? (para.Mark >= 0 ? s.Info[para.Mark].Font.Key : "")
                : runs.Count == 1 ? runs[0].Key
                : "mixed: " + string.Join(" + ", runs.Select(r => r.Key + " \"" + Escape(r.Value) + "\""));
            ParaProps p = para.Mark >= 0 ? s.Info[para.Mark].Para : null;
            if (p == null) return text + " — " + font;
            string line = p.LineSpacingRule == WdLineSpacing.wdLineSpaceSingle ? "single"
                : p.LineSpacingRule == WdLineSpacing.wdLineSpace1pt5 ? "1.5 lines"
                : p.LineSpacingRule == WdLineSpacing.wdLineSpaceDouble ? "double"
                : p.LineSpacingRule == WdLineSpacing.wdLineSpaceMultiple ? (p.LineSpacing / 12f).ToString("0.##", Inv.C) + " lines"
                : (p.LineSpacingRule == WdLineSpacing.wdLineSpaceExactly ? "exactly " : "at least ") + N(p.LineSpacing) + "pt";
            var sb = new StringBuilder(text + " — " + font + "; " + p.Alignment.ToString().Replace("wdAlignParagraph", "").ToLowerInvariant()
                + "; indent " + N(p.LeftIndent) + "/" + N(p.RightIndent) + "/" + N(p.FirstLineIndent)
                + "; space " + N(p.SpaceBefore) + "/" + N(p.SpaceAfter) + "; line " + line);
            if (p.KeepWithNext != 0) sb.Append("; keep with next");
            if (p.KeepTogether != 0) sb.Append("; keep together");
            string borders = p.Borders.Describe();
            if (borders.Length > 0) sb.Append("; borders " + borders);
            if (p.ListString.Length > 0) sb.Append("; list \"" + p.ListString + "\"");
            return sb.ToString();
        }

        private static void Shapes(StringBuilder sb, WordDocument doc)
        {
            if (doc.State.Shapes.Count > 0) sb.AppendLine("Shapes:");
            foreach (ShapeData s in doc.State.Shapes)
            {
                Story story = s.Anchor.Story;
                string where = story.Type == WdStoryType.wdMainTextStory
                    ? "P" + (story.Index.ParaAt(s.Anchor.start) + 1)
                    : story.Type.ToString().Replace("wd", "").Replace("Story", "") + " P" + (story.Index.ParaAt(s.Anchor.start) + 1);
                string kind = s.Type == 9 ? "line" : s.Type == 13 ? "picture" : "shape " + s.AutoShapeType;
                var line = "  \"" + s.Name + "\" " + kind + " " + N(s.Width) + "x" + N(s.Height) + "pt at (" + N(s.Left) + ", " + N(s.Top) + ") from "
                    + s.RelativeHorizontalPosition.ToString().Replace("wdRelativeHorizontalPosition", "").ToLowerInvariant() + "/"
                    + s.RelativeVerticalPosition.ToString().Replace("wdRelativeVerticalPosition", "").ToLowerInvariant()
                    + ", anchored at " + where + "; wrap " + s.Wrap.ToString().Replace("wdWrap", "").ToLowerInvariant()
                    + "; line " + N(s.LineWeight) + "pt #" + WordFiles.HexOf((WdColor)s.LineRgb) + (s.LineTransparency >= 1f ? " (invisible)" : "")
                    + (s.FillSolid ? "; fill #" + WordFiles.HexOf((WdColor)s.FillRgb) : "");
                if (s.Text != null && s.Text.Length > 1)
                    line += "; text \"" + Show(s.Text, 0, s.Text.Length - 1) + "\" — " + (s.Text.Index.Paras.Count > 0 ? Paragraph(s.Text, s.Text.Index.Paras[0]).Split('—').Last().Trim() : "");
                sb.AppendLine(line);
            }
        }

        /// <summary>The text of [start, end) with control characters and fields made visible.</summary>
        private static string Show(Story s, int start, int end)
        {
            var sb = new StringBuilder();
            for (int i = start; i < end && i < s.Length;)
            {
                if (s.Info[i].Tag is FieldData field)
                {
                    int j = i;
                    while (j < end && s.Info[j].Tag == field) j++;
                    string name = field.Code.Split(' ')[0];
                    sb.Append("{" + (name.Length > 0 ? name : "FIELD") + "=" + Escape(s.Slice(i, j)) + "}");
                    i = j;
                    continue;
                }
                sb.Append(Escape(s[i].ToString()));
                i++;
            }
            return sb.ToString();
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\t': sb.Append("<tab>"); break;
                    case '\v': sb.Append("<br>"); break;
                    case '\f': sb.Append("<page>"); break;
                    case '\u000E': sb.Append("<col>"); break;
                    case '\u001F': case '\u00AD': sb.Append("<shy>"); break;
                    case '\u0001': sb.Append("<pic>"); break;
                    case '\r': sb.Append("<p>"); break;
                    case '\a': break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
