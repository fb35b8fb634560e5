/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Word's tables. In the text a table is its cells in order, each ending with "\r\a"; the table
 * keeps its rows and their cells (there is no end-of-row mark in the text). Widths, preferred
 * widths, paddings, borders (table, row, cell; a cell reads its table's border for a side it
 * doesn't set), Title, Rows.Add, Delete and splitting. No merged cells are made; a table read
 * from a file with rows of different lengths makes Columns fail, as Word does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    internal sealed class WordTables : Tables
    {
        private readonly Story _s;
        private readonly WordRange _scope;

        /// <param name="scope">The range whose tables these are (those it touches); null for all.</param>
        public WordTables(Story story, WordRange scope) { _s = story; _scope = scope; }

        private List<TableData> List()
        {
            StoryIndex idx = _s.Index;
            if (_scope == null) return idx.Tables.ToList();
            return idx.Tables.Where(t =>
            {
                Span sp = idx.TableSpans[t];
                return _scope.start == _scope.end ? sp.Start <= _scope.start && _scope.start < sp.End : sp.Overlaps(_scope.start, _scope.end);
            }).ToList();
        }

        public int Count => List().Count;
        public IEnumerator GetEnumerator() => List().Select(t => (object)new WordTable(t)).ToList().GetEnumerator();

        public Table this[int Index]
        {
            get
            {
                var list = List();
                if (Index < 1 || Index > list.Count) throw Errors.BadIndex();
                return new WordTable(list[Index - 1]);
            }
        }

        /// <summary>
        /// DefaultTableBehavior is accepted and ignored here, so only AutoFitBehavior sets
        /// AllowAutoFit; in Word, DefaultTableBehavior also decides whether AutoFit is turned on.
        /// </summary>
        public Table Add(Range Range, int NumRows, int NumColumns, ref object DefaultTableBehavior, ref object AutoFitBehavior) =>
            WordTable.Add((WordRange)Range, NumRows, NumColumns, Arg.Int(AutoFitBehavior, -1));
    }

    internal sealed class WordTable : Table
    {
        internal readonly TableData T;
        public WordTable(TableData t) { T = t; }

        internal static Span SpanOf(TableData t)
        {
            if (t.Story.Index.TableSpans.TryGetValue(t, out Span sp)) return sp;
            throw Errors.Word("The object has been deleted.");
        }

        /// <summary>
        /// The table replaces a non-collapsed range. At a point inside a paragraph's text the
        /// paragraph is split; the table goes before the paragraph that holds the point, which
        /// stays after it. Columns share the text width; every border is a single 0.5 pt line.
        /// </summary>
        internal static Table Add(WordRange range, int rows, int cols, int autoFit)
        {
            if (rows < 1 || cols < 1 || cols > 63) throw Errors.Word("The number must be between 1 and 63.");
            Story s = range.Story;
            if (range.start != range.end) s.Delete(range.start, range.end);
            int pos = Math.Min(range.start, s.Length - 1);
            // Word nests a new table inside a cell; this stub throws instead.
            if (s.Info[pos].Cell != null) throw Errors.Word("The stand-in Word makes no nested tables.");
            if (pos > 0 && !s.IsMark(pos - 1) && s[pos - 1] != '\a')
            {
                s.Insert(ref pos, "\r");
                pos++;
            }
            FontProps font = s.Info[pos].Font;
            ParaProps para = s.ParaForInsert(pos);
            var section = new WordRange(s, pos, pos).SectionsIn().FirstOrDefault();
            float width = (section?.Setup.TextWidth ?? 451.3f) / cols;
            var t = new TableData { Story = s, AllowAutoFit = autoFit != (int)WdAutoFitBehavior.wdAutoFitFixed };
            foreach (WdBorderType side in WordBorders.SixSides) t.Borders.Get(side).Style = WdLineStyle.wdLineStyleSingle;
            var infos = new List<CharInfo>();
            for (int r = 0; r < rows; r++)
            {
                var row = new RowData { Table = t };
                t.Rows.Add(row);
                for (int c = 0; c < cols; c++)
                {
                    var cell = new CellData { Row = row, Width = width };
                    row.Cells.Add(cell);
                    infos.Add(new CharInfo { Font = font, Para = para.Clone(), Cell = cell });
                    infos.Add(new CharInfo { Font = font, Cell = cell });
                }
            }
            if (autoFit == (int)WdAutoFitBehavior.wdAutoFitWindow)
            {
                t.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
                t.PreferredWidth = 100f;
            }
            s.InsertRaw(pos, string.Concat(Enumerable.Repeat("\r\a", rows * cols)), infos);
            return new WordTable(t);
        }

        public Range Range { get { Span sp = SpanOf(T); return new WordRange(T.Story, sp.Start, sp.End); } }
        public Columns Columns => new WordColumns(T);
        public Rows Rows => new WordRows(T);

        /// <summary>Enable on a table sets its six sides and drops the sides its cells set.</summary>
        public Borders Borders
        {
            get => new WordBorders(() => new[] { new BorderTarget(T.Borders) }, WordBorders.SixSides,
                v => { foreach (CellData c in T.Cells) c.Borders.Sides.Clear(); });
            // Assigning a Borders collection does nothing in this stub, whereas Word applies the
            // given borders to the table. The row, cells and cell setters below are empty in the
            // same way.
            set { }
        }

        public float TopPadding { get => T.TopPadding; set => T.TopPadding = value; }
        public float BottomPadding { get => T.BottomPadding; set => T.BottomPadding = value; }
        public float LeftPadding { get => T.LeftPadding; set => T.LeftPadding = value; }
        public float RightPadding { get => T.RightPadding; set => T.RightPadding = value; }
        public bool AllowAutoFit { get => T.AllowAutoFit; set => T.AllowAutoFit = value; }
        public float PreferredWidth { get => T.PreferredWidth; set => T.PreferredWidth = value; }
        public WdPreferredWidthType PreferredWidthType { get => T.PreferredWidthType; set => T.PreferredWidthType = value; }
        public string Title { get => T.Title; set => T.Title = value ?? ""; }

        public Cell Cell(int Row, int Column)
        {
            if (Row < 1 || Row > T.Rows.Count || Column < 1 || Column > T.Rows[Row - 1].Cells.Count) throw Errors.BadIndex();
            return new WordCell(T.Rows[Row - 1].Cells[Column - 1]);
        }

        public void Delete()
        {
            Span sp = SpanOf(T);
            T.Story.Delete(sp.Start, sp.End);
        }

        public void AutoFitBehavior(WdAutoFitBehavior Behavior)
        {
            T.AllowAutoFit = Behavior != WdAutoFitBehavior.wdAutoFitFixed;
            if (Behavior == WdAutoFitBehavior.wdAutoFitWindow)
            {
                T.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
                T.PreferredWidth = 100f;
            }
        }

        /// <summary>
        /// Selection.SplitTable: an empty paragraph goes before the given row; the rows from there
        /// on become a table of their own. At the first row the paragraph goes before the table.
        /// Returns where the new paragraph is.
        /// </summary>
        internal static int Split(CellData at)
        {
            TableData t = at.Table;
            Story s = t.Story;
            int rowIndex = t.Rows.IndexOf(at.Row);
            int pos = s.Index.Cells[t.Rows[rowIndex].Cells[0]].Start;
            var info = new CharInfo { Font = s.Info[pos].Font, Para = s.Info[pos].Para?.Clone() ?? s.ParaForInsert(pos).Clone() };
            if (rowIndex > 0)
            {
                var rest = new TableData
                {
                    Story = s, Borders = t.Borders.Clone(), TopPadding = t.TopPadding, BottomPadding = t.BottomPadding,
                    LeftPadding = t.LeftPadding, RightPadding = t.RightPadding, AllowAutoFit = t.AllowAutoFit,
                    PreferredWidth = t.PreferredWidth, PreferredWidthType = t.PreferredWidthType, RowAlignment = t.RowAlignment,
                    RowLeftIndent = t.RowLeftIndent, AllowBreakAcrossPages = t.AllowBreakAcrossPages,
                };
                rest.Rows = t.Rows.Skip(rowIndex).ToList();
                foreach (RowData r in rest.Rows) r.Table = rest;
                t.Rows.RemoveRange(rowIndex, t.Rows.Count - rowIndex);
            }
            if (info.Para == null) info.Para = new ParaProps();
            s.InsertRaw(pos, "\r", new[] { info });
            return pos;
        }
    }

    internal sealed class WordRows : Rows
    {
        private readonly TableData _t;
        public WordRows(TableData t) { _t = t; }

        public int Count => _t.Rows.Count;
        public int AllowBreakAcrossPages { get => _t.AllowBreakAcrossPages; set => _t.AllowBreakAcrossPages = value != 0 ? -1 : 0; }
        public WdRowAlignment Alignment { get => _t.RowAlignment; set => _t.RowAlignment = value; }
        public float LeftIndent { get => _t.RowLeftIndent; set => _t.RowLeftIndent = value; }
        public int WrapAroundText { get => _t.WrapAroundText; set => _t.WrapAroundText = value != 0 ? -1 : 0; }
        /// <summary>
        /// RulerStyle is ignored and only the row indent changes; in Word it decides how the cell
        /// widths shift along with the indent.
        /// </summary>
        public void SetLeftIndent(float LeftIndent, WdRulerStyle RulerStyle) => _t.RowLeftIndent = LeftIndent;

        public Row this[int Index]
        {
            get
            {
                if (_t.VerticallyMerged) throw Errors.Word("Cannot access individual rows in this collection because the table has vertically merged cells.");
                if (Index < 1 || Index > _t.Rows.Count) throw Errors.BadIndex();
                return new WordRow(_t.Rows[Index - 1]);
            }
        }

        public IEnumerator GetEnumerator() => _t.Rows.Select(r => (object)new WordRow(r)).ToList().GetEnumerator();

        /// <summary>A row like the one before which it goes (or like the last row), with empty cells.</summary>
        public Row Add(ref object BeforeRow)
        {
            RowData before = (BeforeRow as WordRow)?.R;
            RowData model = before ?? _t.Rows[_t.Rows.Count - 1];
            Story s = _t.Story;
            StoryIndex idx = s.Index;
            int pos = before != null ? idx.Cells[before.Cells[0]].Start : WordTable.SpanOf(_t).End;
            Span modelCell = idx.Cells[model.Cells[0]];
            FontProps font = s.Info[modelCell.Start].Font;
            ParaProps para = s.Info[modelCell.End - 2].Para ?? new ParaProps();
            var row = new RowData { Table = _t, Height = model.Height, HeightRule = model.HeightRule };
            var infos = new List<CharInfo>();
            foreach (CellData m in model.Cells)
            {
                var cell = m.CopyTo(row);
                row.Cells.Add(cell);
                infos.Add(new CharInfo { Font = font, Para = para.Clone(), Cell = cell });
                infos.Add(new CharInfo { Font = font, Cell = cell });
            }
            _t.Rows.Insert(before != null ? _t.Rows.IndexOf(before) : _t.Rows.Count, row);
            s.InsertRaw(pos, string.Concat(Enumerable.Repeat("\r\a", row.Cells.Count)), infos);
            return new WordRow(row);
        }
    }

    internal sealed class WordRow : Row
    {
        internal readonly RowData R;
        public WordRow(RowData r) { R = r; }

        public Range Range
        {
            get
            {
                StoryIndex idx = R.Table.Story.Index;
                if (!idx.Cells.ContainsKey(R.Cells[0])) throw Errors.Word("The object has been deleted.");
                return new WordRange(R.Table.Story, idx.Cells[R.Cells[0]].Start, idx.Cells[R.Cells[R.Cells.Count - 1]].End);
            }
        }

        public int HeadingFormat { get => R.HeadingFormat; set => R.HeadingFormat = value != 0 ? -1 : 0; }
        public float Height { get => R.Height; set => R.Height = value; }
        public WdRowHeightRule HeightRule { get => R.HeightRule; set => R.HeightRule = value; }
        public Cells Cells => new WordCells(() => R.Cells.ToList());

        public Borders Borders
        {
            get => new WordBorders(() => R.Cells.Select(WordCell.Target), WordBorders.FourSides, null);
            set { }
        }
    }

    internal sealed class WordColumns : Columns
    {
        private readonly TableData _t;
        public WordColumns(TableData t) { _t = t; }

        public int Count
        {
            get
            {
                if (_t.Rows.Select(r => r.Cells.Count).Distinct().Count() > 1)
                    throw Errors.Word("Cannot access individual columns in this collection because the table has mixed cell widths.");
                return _t.Rows.Count == 0 ? 0 : _t.Rows[0].Cells.Count;
            }
        }

        public Column this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count) throw Errors.BadIndex();
                return new WordColumn(_t, Index - 1);
            }
        }

        public IEnumerator GetEnumerator() => Enumerable.Range(0, Count).Select(i => (object)new WordColumn(_t, i)).ToList().GetEnumerator();
    }

    internal sealed class WordColumn : Column
    {
        private readonly TableData _t;
        private readonly int _i;
        public WordColumn(TableData t, int i) { _t = t; _i = i; }

        private IEnumerable<CellData> Cells => _t.Rows.Where(r => _i < r.Cells.Count).Select(r => r.Cells[_i]);

        private float Common(Func<CellData, float> get)
        {
            var values = Cells.Select(get).Distinct().ToList();
            return values.Count == 1 ? values[0] : Mixed.Value;
        }

        public float Width { get => Common(c => c.Width); set { foreach (CellData c in Cells) c.Width = value; } }
        /// <summary>
        /// RulerStyle is ignored, so only this column's cells take the width; in Word it decides
        /// whether and how the cells to the right are resized.
        /// </summary>
        public void SetWidth(float ColumnWidth, WdRulerStyle RulerStyle) => Width = ColumnWidth;
        public float PreferredWidth { get => Common(c => c.PreferredWidth); set { foreach (CellData c in Cells) c.PreferredWidth = value; } }

        public WdPreferredWidthType PreferredWidthType
        {
            get => (WdPreferredWidthType)Common(c => (float)c.PreferredWidthType);
            set { foreach (CellData c in Cells) c.PreferredWidthType = value; }
        }
    }

    internal sealed class WordCells : Cells
    {
        private readonly Func<List<CellData>> _cells;
        public WordCells(Func<List<CellData>> cells) { _cells = cells; }

        public int Count => _cells().Count;
        public IEnumerator GetEnumerator() => _cells().Select(c => (object)new WordCell(c)).ToList().GetEnumerator();

        public Borders Borders
        {
            get => new WordBorders(() => _cells().Select(WordCell.Target), WordBorders.FourSides, null);
            set { }
        }

        public Cell this[int Index]
        {
            get
            {
                var list = _cells();
                if (Index < 1 || Index > list.Count) throw Errors.BadIndex();
                return new WordCell(list[Index - 1]);
            }
        }
    }

    internal sealed class WordCell : Cell
    {
        private readonly CellData _c;
        public WordCell(CellData c) { _c = c; }

        /// <summary>A cell's borders; a side the cell doesn't set reads as its table's outside or inside border.</summary>
        internal static BorderTarget Target(CellData c) => new BorderTarget(c.Borders, side =>
        {
            TableData t = c.Table;
            int row = c.RowIndex, col = c.ColumnIndex;
            WdBorderType tableSide =
                side == WdBorderType.wdBorderTop ? (row == 1 ? side : WdBorderType.wdBorderHorizontal)
                : side == WdBorderType.wdBorderBottom ? (row == t.Rows.Count ? side : WdBorderType.wdBorderHorizontal)
                : side == WdBorderType.wdBorderLeft ? (col == 1 ? side : WdBorderType.wdBorderVertical)
                : side == WdBorderType.wdBorderRight ? (col == c.Row.Cells.Count ? side : WdBorderType.wdBorderVertical)
                : side;
            return t.Borders.Sides.TryGetValue(tableSide, out BorderProps b) ? b : new BorderProps();
        });

        public Range Range
        {
            get
            {
                Story s = _c.Table.Story;
                if (!s.Index.Cells.TryGetValue(_c, out Span sp)) throw Errors.Word("The object has been deleted.");
                return new WordRange(s, sp.Start, sp.End);
            }
        }

        public int RowIndex => _c.RowIndex;
        public int ColumnIndex => _c.ColumnIndex;
        public float Width { get => _c.Width; set => _c.Width = value; }
        public WdCellVerticalAlignment VerticalAlignment { get => _c.VerticalAlignment; set => _c.VerticalAlignment = value; }

        public Borders Borders
        {
            get => new WordBorders(() => new[] { Target(_c) }, WordBorders.FourSides, null);
            set { }
        }

        public float TopPadding { get => _c.TopPadding ?? _c.Table.TopPadding; set => _c.TopPadding = value; }
        public float BottomPadding { get => _c.BottomPadding ?? _c.Table.BottomPadding; set => _c.BottomPadding = value; }
        public float LeftPadding { get => _c.LeftPadding ?? _c.Table.LeftPadding; set => _c.LeftPadding = value; }
        public float RightPadding { get => _c.RightPadding ?? _c.Table.RightPadding; set => _c.RightPadding = value; }
    }
}
