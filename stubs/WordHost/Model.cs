/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * This file holds the document model behind the stand-in's Word objects: the formatting records
 * of characters and paragraphs, borders, sections and their page setup, tables, fields, shapes,
 * comments and the state of one document (copied whole for an undo record).
 * Defaults are those of Word's Normal template: Calibri 11, 8 pt after, 1.08 lines, A4 page with
 * 1-inch margins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    /// <summary>Character formatting. Immutable and shared: a change makes a copy.</summary>
    internal sealed class FontProps
    {
        public string Name = "Calibri", NameOther = "Calibri", NameBi = "Times New Roman";
        public float Size = 11f;
        public int Bold, Italic, AllCaps, SmallCaps, StrikeThrough, DoubleStrikeThrough, NoProofing;
        public int Scaling = 100;
        public WdUnderline Underline = WdUnderline.wdUnderlineNone;
        public WdColor Color = WdColor.wdColorAutomatic;
        public WdColorIndex ColorIndex = WdColorIndex.wdAuto, Highlight = WdColorIndex.wdNoHighlight;

        public static readonly FontProps Default = new FontProps();

        public FontProps With(Action<FontProps> change)
        {
            var copy = (FontProps)MemberwiseClone();
            change(copy);
            return copy;
        }

        /// <summary>What the printout shows; equal keys mean equal formatting.</summary>
        public string Key
        {
            get
            {
                string s = Name + " " + Size.ToString("0.##", Inv.C);
                if (Bold != 0) s += " bold";
                if (Italic != 0) s += " italic";
                if (Underline != WdUnderline.wdUnderlineNone) s += " underline";
                if (AllCaps != 0) s += " caps";
                if (Color != WdColor.wdColorAutomatic && Color != WdColor.wdColorBlack) s += " color=#" + WordFiles.HexOf(Color);
                if (Highlight != WdColorIndex.wdNoHighlight) s += " highlight=" + (int)Highlight;
                if (Name != NameOther) s += " other=" + NameOther;
                return s;
            }
        }
    }

    /// <summary>Paragraph formatting, owned by one paragraph mark.</summary>
    internal sealed class ParaProps
    {
        public WdParagraphAlignment Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
        public float LeftIndent, RightIndent, FirstLineIndent, SpaceBefore, SpaceAfter = 8f, LineSpacing = 12.95f;
        public WdLineSpacing LineSpacingRule = WdLineSpacing.wdLineSpaceMultiple;
        public int KeepWithNext, KeepTogether;
        public BorderSet Borders = new BorderSet();
        public List<float> Tabs = new List<float>();
        /// <summary>The list label Word would show ("1.", "a)"); empty outside a list.</summary>
        public string ListString = "";

        public ParaProps Clone()
        {
            var copy = (ParaProps)MemberwiseClone();
            copy.Borders = Borders.Clone();
            copy.Tabs = new List<float>(Tabs);
            return copy;
        }
    }

    internal sealed class BorderProps
    {
        public WdLineStyle Style = WdLineStyle.wdLineStyleNone;
        public WdLineWidth Width = WdLineWidth.wdLineWidth050pt;
        public WdColor Color = WdColor.wdColorAutomatic;
        public BorderProps Clone() => (BorderProps)MemberwiseClone();
    }

    /// <summary>The borders of a paragraph, table or cell, by side.</summary>
    internal sealed class BorderSet
    {
        public readonly Dictionary<WdBorderType, BorderProps> Sides = new Dictionary<WdBorderType, BorderProps>();

        public BorderProps Get(WdBorderType side)
        {
            if (!Sides.TryGetValue(side, out var b)) Sides[side] = b = new BorderProps();
            return b;
        }

        public bool Has(WdBorderType side) => Sides.TryGetValue(side, out var b) && b.Style != WdLineStyle.wdLineStyleNone;

        public BorderSet Clone()
        {
            var copy = new BorderSet();
            foreach (var kv in Sides) copy.Sides[kv.Key] = kv.Value.Clone();
            return copy;
        }

        public string Describe()
        {
            var on = Sides.Where(kv => kv.Value.Style != WdLineStyle.wdLineStyleNone)
                .OrderBy(kv => -(int)kv.Key)
                .Select(kv => kv.Key.ToString().Replace("wdBorder", "").ToLowerInvariant() + " "
                    + kv.Value.Style.ToString().Replace("wdLineStyle", "").ToLowerInvariant() + " "
                    + ((int)kv.Value.Width / 8f).ToString("0.##", Inv.C) + "pt").ToList();
            return on.Count == 0 ? "" : string.Join(", ", on);
        }
    }

    internal sealed class TextColumnData
    {
        public float Width, SpaceAfter;
    }

    /// <summary>One section's page setup. Lengths in points.</summary>
    internal sealed class PageSetupData
    {
        public WdPaperSize PaperSize = WdPaperSize.wdPaperA4;
        public float PageWidth = 595.3f, PageHeight = 841.9f;
        public WdOrientation Orientation = WdOrientation.wdOrientPortrait;
        public float TopMargin = 72f, BottomMargin = 72f, LeftMargin = 72f, RightMargin = 72f, Gutter;
        public float HeaderDistance = 35.4f, FooterDistance = 35.4f;
        public int MirrorMargins, DifferentFirstPageHeaderFooter, OddAndEvenPagesHeaderFooter, SuppressEndnotes;
        public WdVerticalAlignment VerticalAlignment = WdVerticalAlignment.wdAlignVerticalTop;
        public WdSectionStart SectionStart = WdSectionStart.wdSectionNewPage;
        public bool TwoPagesOnOne;
        public WdGutterStyle GutterPos = WdGutterStyle.wdGutterPosLeft;
        public int LineNumberingActive, LineNumberingCountBy = 1, LineNumberingStart = 1;
        public float LineNumberingDistance;
        public WdNumberingRule LineNumberingRestart = WdNumberingRule.wdRestartPage;
        public List<TextColumnData> Columns = new List<TextColumnData> { new TextColumnData { Width = 451.3f, SpaceAfter = 0f } };

        public float TextWidth => PageWidth - LeftMargin - RightMargin - Gutter;
        public float TextHeight => PageHeight - TopMargin - BottomMargin;

        public PageSetupData Clone()
        {
            var copy = (PageSetupData)MemberwiseClone();
            copy.Columns = Columns.Select(c => new TextColumnData { Width = c.Width, SpaceAfter = c.SpaceAfter }).ToList();
            return copy;
        }

        /// <summary>Word's standard sheets, portrait, in points.</summary>
        public static bool SizeOf(WdPaperSize size, out float width, out float height)
        {
            switch (size)
            {
                case WdPaperSize.wdPaperA4: width = 595.3f; height = 841.9f; return true;
                case WdPaperSize.wdPaperA5: width = 419.55f; height = 595.3f; return true;
                case WdPaperSize.wdPaperA3: width = 841.9f; height = 1190.55f; return true;
                case WdPaperSize.wdPaperLetter: width = 612f; height = 792f; return true;
                default: width = height = 0f; return false;
            }
        }

        /// <summary>The standard sheet that these dimensions are (either way round), else custom.</summary>
        public void MatchPaperSize()
        {
            // Only these four sheets are recognised. Word also has named sizes such as Legal, so a
            // 612 by 1008 point page becomes wdPaperCustom here, where Word reports wdPaperLegal.
            foreach (WdPaperSize size in new[] { WdPaperSize.wdPaperA4, WdPaperSize.wdPaperA5, WdPaperSize.wdPaperA3, WdPaperSize.wdPaperLetter })
            {
                SizeOf(size, out float w, out float h);
                if ((Near(PageWidth, w) && Near(PageHeight, h)) || (Near(PageWidth, h) && Near(PageHeight, w)))
                {
                    PaperSize = size;
                    return;
                }
            }
            PaperSize = WdPaperSize.wdPaperCustom;
        }

        private static bool Near(float a, float b) => Math.Abs(a - b) < 1.5f;
    }

    /// <summary>A header or footer of one section: its own story, or a link to the previous section's.</summary>
    internal sealed class HeaderFooterData
    {
        public Story Story;
        public bool LinkToPrevious = true;
    }

    internal sealed class SectionData
    {
        public PageSetupData Setup = new PageSetupData();
        public readonly HeaderFooterData[] Headers = { new HeaderFooterData(), new HeaderFooterData(), new HeaderFooterData() };
        public readonly HeaderFooterData[] Footers = { new HeaderFooterData(), new HeaderFooterData(), new HeaderFooterData() };
        public WdPageNumberStyle NumberStyle = WdPageNumberStyle.wdPageNumberStyleArabic;
        public bool RestartNumbering;
        public int StartingNumber = 1;

        public HeaderFooterData Slot(bool header, WdHeaderFooterIndex index)
        {
            int i = (int)index - 1;
            if (i < 0 || i > 2) throw Errors.BadIndex();
            return header ? Headers[i] : Footers[i];
        }
    }

    internal sealed class TableData
    {
        public Story Story;
        public List<RowData> Rows = new List<RowData>();
        public BorderSet Borders = new BorderSet();
        public float TopPadding, BottomPadding, LeftPadding = 5.4f, RightPadding = 5.4f;
        public bool AllowAutoFit = true;
        public float PreferredWidth;
        public WdPreferredWidthType PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
        public string Title = "";
        public WdRowAlignment RowAlignment = WdRowAlignment.wdAlignRowLeft;
        public float RowLeftIndent;
        public int AllowBreakAcrossPages = -1, WrapAroundText;
        /// <summary>True for a table read from a file with vertically merged cells: Word can't address its rows.</summary>
        public bool VerticallyMerged;

        public IEnumerable<CellData> Cells => Rows.SelectMany(r => r.Cells);
    }

    internal sealed class RowData
    {
        public TableData Table;
        public List<CellData> Cells = new List<CellData>();
        public int HeadingFormat;
        public float Height;
        public WdRowHeightRule HeightRule = WdRowHeightRule.wdRowHeightAuto;
    }

    internal sealed class CellData
    {
        public RowData Row;
        public float Width, PreferredWidth;
        public WdPreferredWidthType PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
        public WdCellVerticalAlignment VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalTop;
        public BorderSet Borders = new BorderSet();
        public float? TopPadding, BottomPadding, LeftPadding, RightPadding;

        public TableData Table => Row.Table;
        public int RowIndex => Table.Rows.IndexOf(Row) + 1;
        public int ColumnIndex => Row.Cells.IndexOf(this) + 1;

        /// <summary>A cell of the given row with this cell's widths, alignment, borders and padding.</summary>
        public CellData CopyTo(RowData row) => new CellData
        {
            Row = row, Width = Width, PreferredWidth = PreferredWidth, PreferredWidthType = PreferredWidthType,
            VerticalAlignment = VerticalAlignment, Borders = Borders.Clone(),
            TopPadding = TopPadding, BottomPadding = BottomPadding, LeftPadding = LeftPadding, RightPadding = RightPadding,
        };
    }

    /// <summary>A field; its result is the run of characters tagged with it.</summary>
    internal sealed class FieldData
    {
        public WdFieldType Type;
        public string Code = "";
    }

    /// <summary>An inline picture: one character ("\u0001") tagged with it.</summary>
    internal sealed class InlineShapeData
    {
        public WdInlineShapeType Type = WdInlineShapeType.wdInlineShapePicture;
    }

    internal sealed class ShapeData
    {
        /// <summary>MsoShapeType: 1 autoshape, 9 line, 17 text box, 13 picture.</summary>
        public int Type = 1;
        public int AutoShapeType = 1;
        public string Name = "";
        public float Left, Top, Width, Height;
        /// <summary>Collapsed at the start of the anchoring paragraph; shifts with the text.</summary>
        public WordRange Anchor;
        public WdRelativeHorizontalPosition RelativeHorizontalPosition = WdRelativeHorizontalPosition.wdRelativeHorizontalPositionColumn;
        public WdRelativeVerticalPosition RelativeVerticalPosition = WdRelativeVerticalPosition.wdRelativeVerticalPositionParagraph;
        public int LockAnchor, LayoutInCell = -1;
        public WdWrapType Wrap = WdWrapType.wdWrapFront;
        public bool FillSolid = true;
        public int FillRgb = 0xFFFFFF, LineRgb = 0;
        public float LineWeight = 0.75f, LineTransparency;
        public Story Text;
        public float MarginLeft = 7.2f, MarginRight = 7.2f, MarginTop = 3.6f, MarginBottom = 3.6f;

        public ShapeData Copy() => (ShapeData)MemberwiseClone();
    }

    internal sealed class CommentData
    {
        /// <summary>The commented text, live in the main story.</summary>
        public WordRange Scope;
        public Story Text;
        public CommentData Parent;
        public List<CommentData> Replies = new List<CommentData>();
        /// <summary>
        /// Every new comment gets this fixed author name here, while Word takes the author from the
        /// user name set in its options.
        /// </summary>
        public string Author = "WordHost";
    }

    /// <summary>Everything a document holds; an undo record keeps a deep copy of it.</summary>
    internal sealed class DocState
    {
        public Story Main;
        /// <summary>The last section's properties; earlier sections keep theirs in their break character.</summary>
        public SectionData LastSection = new SectionData();
        public List<ShapeData> Shapes = new List<ShapeData>();
        public List<CommentData> Comments = new List<CommentData>();
        public List<KeyValuePair<string, string>> Variables = new List<KeyValuePair<string, string>>();
        public int NextShapeId = 1;

        /// <summary>
        /// A deep copy: every story, section, table, field, shape and comment is copied once and
        /// the copies point at each other as the originals do.
        /// </summary>
        public DocState Clone()
        {
            var map = new Dictionary<object, object>();
            var copy = new DocState { NextShapeId = NextShapeId, Variables = new List<KeyValuePair<string, string>>(Variables) };
            copy.LastSection = CloneSection(LastSection, map);
            copy.Main = CloneStory(Main, map);
            foreach (var s in Shapes) copy.Shapes.Add(CloneShape(s, map));
            foreach (var c in Comments) copy.Comments.Add(CloneComment(c, null, map));
            return copy;
        }

        /// <summary>A copy of a story; its owner is mapped too, unless a new owner is given.</summary>
        internal static Story CloneStory(Story story, Dictionary<object, object> map, object owner = null)
        {
            if (story == null) return null;
            if (map.TryGetValue(story, out var done)) return (Story)done;
            var copy = new Story(story.Doc, story.Type) { HeaderIndex = story.HeaderIndex };
            map[story] = copy;
            copy.Owner = owner ?? (story.Owner == null ? null : MapOwner(story.Owner, map));
            var infos = new CharInfo[story.Length];
            for (int i = 0; i < infos.Length; i++)
            {
                CharInfo ci = story.Info[i];
                infos[i] = new CharInfo
                {
                    Font = ci.Font,
                    Para = ci.Para == null ? null : Map(ci.Para, map, p => p.Clone()),
                    Cell = ci.Cell == null ? null : CloneCell(ci.Cell, copy, map),
                    Tag = ci.Tag == null ? null : MapTag(ci.Tag, map),
                };
            }
            copy.InsertRaw(0, story.Text, infos);
            return copy;
        }

        private static object MapOwner(object owner, Dictionary<object, object> map)
        {
            switch (owner)
            {
                case SectionData s: return CloneSection(s, map);
                case ShapeData sh: return map.TryGetValue(sh, out var o) ? o : null;
                default: return map.TryGetValue(owner, out var other) ? other : null;
            }
        }

        private static object MapTag(object tag, Dictionary<object, object> map)
        {
            switch (tag)
            {
                case SectionData s: return CloneSection(s, map);
                case FieldData f: return Map(f, map, x => new FieldData { Type = x.Type, Code = x.Code });
                case InlineShapeData i: return Map(i, map, x => new InlineShapeData { Type = x.Type });
                default: return tag;
            }
        }

        private static T Map<T>(T original, Dictionary<object, object> map, Func<T, T> make) where T : class
        {
            if (map.TryGetValue(original, out var done)) return (T)done;
            T copy = make(original);
            map[original] = copy;
            return copy;
        }

        internal static SectionData CloneSection(SectionData s, Dictionary<object, object> map)
        {
            if (map.TryGetValue(s, out var done)) return (SectionData)done;
            var copy = new SectionData { Setup = s.Setup.Clone(), NumberStyle = s.NumberStyle, RestartNumbering = s.RestartNumbering, StartingNumber = s.StartingNumber };
            map[s] = copy;
            for (int i = 0; i < 3; i++)
            {
                copy.Headers[i].LinkToPrevious = s.Headers[i].LinkToPrevious;
                copy.Headers[i].Story = CloneStory(s.Headers[i].Story, map);
                copy.Footers[i].LinkToPrevious = s.Footers[i].LinkToPrevious;
                copy.Footers[i].Story = CloneStory(s.Footers[i].Story, map);
            }
            return copy;
        }

        private static CellData CloneCell(CellData cell, Story story, Dictionary<object, object> map)
        {
            if (map.TryGetValue(cell, out var done)) return (CellData)done;
            TableData t = cell.Table;
            var tc = new TableData
            {
                Story = story, Borders = t.Borders.Clone(), TopPadding = t.TopPadding, BottomPadding = t.BottomPadding,
                LeftPadding = t.LeftPadding, RightPadding = t.RightPadding, AllowAutoFit = t.AllowAutoFit,
                PreferredWidth = t.PreferredWidth, PreferredWidthType = t.PreferredWidthType, Title = t.Title,
                RowAlignment = t.RowAlignment, RowLeftIndent = t.RowLeftIndent, AllowBreakAcrossPages = t.AllowBreakAcrossPages,
                WrapAroundText = t.WrapAroundText, VerticallyMerged = t.VerticallyMerged,
            };
            foreach (RowData r in t.Rows)
            {
                var rc = new RowData { Table = tc, HeadingFormat = r.HeadingFormat, Height = r.Height, HeightRule = r.HeightRule };
                tc.Rows.Add(rc);
                foreach (CellData c in r.Cells)
                {
                    var cc = c.CopyTo(rc);
                    rc.Cells.Add(cc);
                    map[c] = cc;
                }
            }
            map[t] = tc;
            return (CellData)map[cell];
        }

        private static ShapeData CloneShape(ShapeData s, Dictionary<object, object> map)
        {
            var copy = s.Copy();
            map[s] = copy;
            Story anchorStory = CloneStory(s.Anchor.Story, map);
            copy.Anchor = new WordRange(anchorStory, s.Anchor.Start, s.Anchor.Start);
            copy.Text = CloneStory(s.Text, map);
            return copy;
        }

        private static CommentData CloneComment(CommentData c, CommentData parent, Dictionary<object, object> map)
        {
            var copy = new CommentData { Parent = parent, Author = c.Author };
            map[c] = copy;
            copy.Scope = new WordRange(CloneStory(c.Scope.Story, map), c.Scope.Start, c.Scope.End);
            copy.Text = CloneStory(c.Text, map);
            foreach (var r in c.Replies) copy.Replies.Add(CloneComment(r, copy, map));
            return copy;
        }
    }

    internal static class Inv
    {
        public static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;
    }

    /// <summary>The errors Word raises, as COM errors with Word's messages.</summary>
    internal static class Errors
    {
        public static System.Runtime.InteropServices.COMException BadIndex() =>
            new System.Runtime.InteropServices.COMException("The requested member of the collection does not exist.", unchecked((int)0x800A16BC));

        public static System.Runtime.InteropServices.COMException Word(string message) =>
            new System.Runtime.InteropServices.COMException(message, unchecked((int)0x800A1000));
    }
}
