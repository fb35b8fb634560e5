/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Word's floating shapes: rectangles (AddShape) and lines (AddLine), anchored at the start of a
 * paragraph (the anchor shifts with the text; a shape goes when its whole paragraph is deleted),
 * with name, position and size in points, relative positions, wrap, fill, line and a text frame
 * (a story of its own). Nothing is drawn: positions are kept as set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    /// <summary>
    /// All floating shapes sit in one list for the whole document, and each view filters that list
    /// each time it is used, by the story its anchor lies in. Add anchors a shape at the start of a
    /// paragraph. It takes that paragraph from the anchor range if one is given, otherwise from the
    /// selection in the main text, otherwise from the start of the default story. It then names the
    /// shape from a counter shared across the document.
    /// </summary>
    internal sealed class WordShapes : Shapes
    {
        private readonly WordDocument _d;
        private readonly bool _headersAndFooters;
        private readonly Func<Story> _defaultStory;

        /// <param name="headersAndFooters">True: the shapes in every header and footer (Word's HeaderFooter.Shapes); false: the main text's.</param>
        /// <param name="defaultStory">Where a shape goes when no anchor is given.</param>
        public WordShapes(WordDocument d, bool headersAndFooters, Func<Story> defaultStory)
        {
            _d = d;
            _headersAndFooters = headersAndFooters;
            _defaultStory = defaultStory;
        }

        private List<ShapeData> List() => _d.State.Shapes.Where(s => _headersAndFooters
            ? s.Anchor.Story.Owner is SectionData
            : s.Anchor.Story.Type == WdStoryType.wdMainTextStory).ToList();

        public int Count => List().Count;
        public IEnumerator GetEnumerator() => List().Select(s => (object)new WordShape(_d, s)).ToList().GetEnumerator();

        /// <summary>Type is the MsoAutoShapeType (1 is a rectangle); the shape gets a text frame.</summary>
        public Shape AddShape(int Type, float Left, float Top, float Width, float Height, ref object Anchor)
        {
            var data = new ShapeData { Type = 1, AutoShapeType = Type, Left = Left, Top = Top, Width = Width, Height = Height };
            Add(data, Anchor, Type == 1 ? "Rectangle" : "AutoShape");
            data.Text = new Story(_d, WdStoryType.wdTextFrameStory) { Owner = data };
            data.Text.EnsureFinalMark();
            return new WordShape(_d, data);
        }

        public Shape AddLine(float BeginX, float BeginY, float EndX, float EndY, ref object Anchor)
        {
            var data = new ShapeData
            {
                Type = 9, AutoShapeType = 0, FillSolid = false,
                Left = Math.Min(BeginX, EndX), Top = Math.Min(BeginY, EndY),
                Width = Math.Abs(EndX - BeginX), Height = Math.Abs(EndY - BeginY),
            };
            Add(data, Anchor, "Straight Connector");
            return new WordShape(_d, data);
        }

        private void Add(ShapeData data, object anchor, string kind)
        {
            WordRange at = anchor as WordRange;
            Story story = at?.Story ?? _defaultStory();
            int pos = at?.start ?? (story == _d.State.Main ? _d.SelectionStartIn(story) : 0);
            StoryIndex idx = story.Index;
            int p = idx.ParaAt(pos);
            data.Anchor = new WordRange(story, p < 0 ? 0 : idx.Paras[p].Start, p < 0 ? 0 : idx.Paras[p].Start);
            data.Name = kind + " " + _d.State.NextShapeId++;
            _d.State.Shapes.Add(data);
        }
    }

    /// <summary>Public, with a public Type, because the engine reads Type late-bound (dynamic).</summary>
    public sealed class WordShape : Shape
    {
        private readonly WordDocument _d;
        internal readonly ShapeData Data;
        internal WordShape(WordDocument d, ShapeData data) { _d = d; Data = data; }

        public FillFormat Fill => new WordFillFormat(Data);
        public float Left { get => Data.Left; set => Data.Left = value; }
        public LineFormat Line => new WordLineFormat(Data);
        public string Name { get => Data.Name; set => Data.Name = value ?? ""; }
        public TextFrame TextFrame => Data.Text != null ? new WordTextFrame(Data) : throw Errors.Word("This shape has no text frame.");
        public float Top { get => Data.Top; set => Data.Top = value; }

        /// <summary>MsoShapeType: 1 an autoshape, 9 a line.</summary>
        public int Type => Data.Type;

        public float Width { get => Data.Width; set => Data.Width = value; }
        public Range Anchor => new WordRange(Data.Anchor.Story, Data.Anchor.start, Data.Anchor.start);
        public WdRelativeHorizontalPosition RelativeHorizontalPosition { get => Data.RelativeHorizontalPosition; set => Data.RelativeHorizontalPosition = value; }
        public WdRelativeVerticalPosition RelativeVerticalPosition { get => Data.RelativeVerticalPosition; set => Data.RelativeVerticalPosition = value; }
        public int LockAnchor { get => Data.LockAnchor; set => Data.LockAnchor = value != 0 ? -1 : 0; }
        public WrapFormat WrapFormat => new WordWrapFormat(Data);
        public int LayoutInCell { get => Data.LayoutInCell; set => Data.LayoutInCell = value != 0 ? -1 : 0; }
        public void Delete() => _d.State.Shapes.Remove(Data);
        /// <summary>
        /// Replace is ignored here, so the shape is selected either way. In Word, False adds the
        /// shape to the current shape selection instead of replacing it.
        /// </summary>
        public void Select(ref object Replace) => _d.SelectShape(Data);
    }

    internal sealed class WordShapeRange : ShapeRange
    {
        private readonly List<ShapeData> _shapes;
        private readonly WordDocument _d;
        public WordShapeRange(List<ShapeData> shapes, WordDocument d) { _shapes = shapes; _d = d; }
        public int Count => _shapes.Count;
        public IEnumerator GetEnumerator() => _shapes.Select(s => (object)new WordShape(_d, s)).ToList().GetEnumerator();
    }

    internal sealed class WordTextFrame : TextFrame
    {
        private readonly ShapeData _s;
        public WordTextFrame(ShapeData s) { _s = s; }
        public float MarginBottom { get => _s.MarginBottom; set => _s.MarginBottom = value; }
        public float MarginLeft { get => _s.MarginLeft; set => _s.MarginLeft = value; }
        public float MarginRight { get => _s.MarginRight; set => _s.MarginRight = value; }
        public float MarginTop { get => _s.MarginTop; set => _s.MarginTop = value; }
        public Range TextRange => _s.Text.All();
    }

    internal sealed class WordLineFormat : LineFormat
    {
        private readonly ShapeData _s;
        public WordLineFormat(ShapeData s) { _s = s; }
        public ColorFormat ForeColor => new WordColorFormat(() => _s.LineRgb, v => _s.LineRgb = v);
        public float Transparency { get => _s.LineTransparency; set => _s.LineTransparency = value; }
        public float Weight { get => _s.LineWeight; set => _s.LineWeight = value; }
    }

    internal sealed class WordFillFormat : FillFormat
    {
        private readonly ShapeData _s;
        public WordFillFormat(ShapeData s) { _s = s; }
        public ColorFormat ForeColor => new WordColorFormat(() => _s.FillRgb, v => _s.FillRgb = v);
        public void Solid() => _s.FillSolid = true;
    }

    internal sealed class WordColorFormat : ColorFormat
    {
        private readonly Func<int> _get;
        private readonly Action<int> _set;
        public WordColorFormat(Func<int> get, Action<int> set) { _get = get; _set = set; }
        public int RGB { get => _get(); set => _set(value); }
    }

    internal sealed class WordWrapFormat : WrapFormat
    {
        private readonly ShapeData _s;
        public WordWrapFormat(ShapeData s) { _s = s; }
        public WdWrapType Type { get => _s.Wrap; set => _s.Wrap = value; }
    }
}
