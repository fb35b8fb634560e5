/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Word's Font, ParagraphFormat, Borders, TabStops and ListFormat: live views over the characters
 * and paragraph marks of a range. A read over mixed values gives Word's "undefined" answer:
 * Name "" and 9999999 for numbers, flags and enums. Flags read -1 (on) or 0 (off).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    internal static class Mixed
    {
        public const int Value = 9999999;
        public static int Flag(int value, int old) => value == (int)WdTriState.wdToggle ? (old == 0 ? -1 : 0) : value != 0 ? -1 : 0;
    }

    /// <summary>The font of a range's characters (at a collapsed range, of the insertion point).</summary>
    internal sealed class WordFont : Font
    {
        private readonly WordRange _r;
        public WordFont(WordRange range) { _r = range; }

        internal static int Common(IEnumerable<FontProps> fonts, Func<FontProps, int> get)
        {
            int? v = null;
            foreach (FontProps f in fonts)
            {
                int x = get(f);
                if (v == null) v = x;
                else if (v != x) return Mixed.Value;
            }
            return v ?? 0;
        }

        private static string CommonName(IEnumerable<FontProps> fonts, Func<FontProps, string> get)
        {
            string v = null;
            foreach (FontProps f in fonts)
            {
                string x = get(f);
                if (v == null) v = x;
                else if (v != x) return "";
            }
            return v ?? "";
        }

        private int Get(Func<FontProps, int> get) => Common(_r.FontsIn(), get);
        private void Set(Action<FontProps> change) => _r.Story.ChangeFont(_r.start, _r.end, change);

        public int Bold { get => Get(f => f.Bold); set => Set(f => f.Bold = Mixed.Flag(value, f.Bold)); }
        public int Italic { get => Get(f => f.Italic); set => Set(f => f.Italic = Mixed.Flag(value, f.Italic)); }
        public int SmallCaps { get => Get(f => f.SmallCaps); set => Set(f => f.SmallCaps = Mixed.Flag(value, f.SmallCaps)); }
        public int AllCaps { get => Get(f => f.AllCaps); set => Set(f => f.AllCaps = Mixed.Flag(value, f.AllCaps)); }
        public int StrikeThrough { get => Get(f => f.StrikeThrough); set => Set(f => f.StrikeThrough = Mixed.Flag(value, f.StrikeThrough)); }
        public int DoubleStrikeThrough { get => Get(f => f.DoubleStrikeThrough); set => Set(f => f.DoubleStrikeThrough = Mixed.Flag(value, f.DoubleStrikeThrough)); }
        public int Scaling { get => Get(f => f.Scaling); set => Set(f => f.Scaling = value); }
        public WdUnderline Underline { get => (WdUnderline)Get(f => (int)f.Underline); set => Set(f => f.Underline = value); }

        public float Size
        {
            get
            {
                float? v = null;
                foreach (FontProps f in _r.FontsIn())
                {
                    if (v == null) v = f.Size;
                    else if (v != f.Size) return Mixed.Value;
                }
                return v ?? 0f;
            }
            // A size of zero or below is dropped here without any effect, whereas Word reports
            // such a value as out of range.
            set { if (value > 0) Set(f => f.Size = value); }
        }

        /// <summary>Name is the font of Latin text (NameAscii); setting it sets NameOther too.</summary>
        public string Name { get => CommonName(_r.FontsIn(), f => f.Name); set => Set(f => { f.Name = value; f.NameOther = value; }); }
        public string NameAscii { get => CommonName(_r.FontsIn(), f => f.Name); set => Set(f => f.Name = value); }
        public string NameOther { get => CommonName(_r.FontsIn(), f => f.NameOther); set => Set(f => f.NameOther = value); }
        public string NameBi { get => CommonName(_r.FontsIn(), f => f.NameBi); set => Set(f => f.NameBi = value); }

        public WdColorIndex ColorIndex
        {
            get => (WdColorIndex)Get(f => (int)f.ColorIndex);
            set => Set(f => { f.ColorIndex = value; f.Color = Palette.ColorOf(value); });
        }

        public WdColor Color
        {
            get => (WdColor)Get(f => (int)f.Color);
            set => Set(f => { f.Color = value; f.ColorIndex = Palette.IndexOf(value); });
        }

        /// <summary>
        /// Every character gets the fixed values of FontProps.Default here, whereas Word's
        /// Font.Reset removes only manual character formatting, so the text falls back to the
        /// formatting of its style.
        /// </summary>
        public void Reset() => Set(f => CopyFields(FontProps.Default, f));

        private static void CopyFields(FontProps from, FontProps to)
        {
            to.Name = from.Name; to.NameOther = from.NameOther; to.NameBi = from.NameBi; to.Size = from.Size;
            to.Bold = from.Bold; to.Italic = from.Italic; to.AllCaps = from.AllCaps; to.SmallCaps = from.SmallCaps;
            to.StrikeThrough = from.StrikeThrough; to.DoubleStrikeThrough = from.DoubleStrikeThrough; to.Scaling = from.Scaling;
            to.Underline = from.Underline; to.Color = from.Color; to.ColorIndex = from.ColorIndex;
        }

        /// <summary>Range.Font = other: every defined property of the other font is applied.</summary>
        internal static void CopyInto(Font from, Font to)
        {
            // Only the name, size, bold, italic, underline, color and all caps are copied here.
            // Small caps, strikethrough, scaling, ColorIndex and the other name properties of the
            // source are left out, whereas Word applies the assigned font's formatting as a whole.
            if (from == null) return;
            if (!string.IsNullOrEmpty(from.Name)) to.Name = from.Name;
            if (from.Size != Mixed.Value && from.Size > 0) to.Size = from.Size;
            if (from.Bold != Mixed.Value) to.Bold = from.Bold;
            if (from.Italic != Mixed.Value) to.Italic = from.Italic;
            if ((int)from.Underline != Mixed.Value) to.Underline = from.Underline;
            if ((int)from.Color != Mixed.Value) to.Color = from.Color;
            if (from.AllCaps != Mixed.Value) to.AllCaps = from.AllCaps;
        }
    }

    /// <summary>Word's 16-colour palette, for ColorIndex against Color (COLORREF, red in the low byte).</summary>
    internal static class Palette
    {
        private static readonly int[] Colors =
        {
            0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0xFF00FF, 0x0000FF, 0x00FFFF, 0xFFFFFF,
            0x800000, 0x808000, 0x008000, 0x800080, 0x000080, 0x008080, 0x808080, 0xC0C0C0,
        };

        public static WdColor ColorOf(WdColorIndex index) =>
            (int)index >= 1 && (int)index <= 16 ? (WdColor)Colors[(int)index - 1] : WdColor.wdColorAutomatic;

        public static WdColorIndex IndexOf(WdColor color)
        {
            if (color == WdColor.wdColorAutomatic) return WdColorIndex.wdAuto;
            int i = Array.IndexOf(Colors, (int)color);
            return i >= 0 ? (WdColorIndex)(i + 1) : (WdColorIndex)Mixed.Value;
        }
    }

    /// <summary>Find.Font: the formatting a search asks for; unset properties match anything.</summary>
    internal sealed class FindFont : Font
    {
        public string name, nameOther, nameAscii, nameBi;
        public float? size;
        public int? bold, italic, smallCaps, allCaps, strike, dstrike, scaling;
        public WdUnderline? underline;
        public WdColor? color;
        public WdColorIndex? colorIndex;

        public void Clear()
        {
            name = nameOther = nameAscii = nameBi = null;
            size = null;
            bold = italic = smallCaps = allCaps = strike = dstrike = scaling = null;
            underline = null;
            color = null;
            colorIndex = null;
        }

        public bool IsEmpty => name == null && nameOther == null && nameAscii == null && nameBi == null && size == null
            && bold == null && italic == null && smallCaps == null && allCaps == null && strike == null && dstrike == null
            && scaling == null && underline == null && color == null && colorIndex == null;

        public bool Matches(FontProps f)
        {
            bool Same(string want, string have) => want == null || string.Equals(want, have, StringComparison.OrdinalIgnoreCase);
            bool Flag(int? want, int have) => want == null || (want != 0) == (have != 0);
            return Same(name, f.Name) && Same(nameAscii, f.Name) && Same(nameOther, f.NameOther) && Same(nameBi, f.NameBi)
                && (size == null || size == f.Size) && Flag(bold, f.Bold) && Flag(italic, f.Italic) && Flag(smallCaps, f.SmallCaps)
                && Flag(allCaps, f.AllCaps) && Flag(strike, f.StrikeThrough) && Flag(dstrike, f.DoubleStrikeThrough)
                && (scaling == null || scaling == f.Scaling) && (underline == null || underline == f.Underline)
                && (color == null || color == f.Color) && (colorIndex == null || colorIndex == f.ColorIndex);
        }

        public int Bold { get => bold ?? Mixed.Value; set => bold = value; }
        public int Italic { get => italic ?? Mixed.Value; set => italic = value; }
        public int SmallCaps { get => smallCaps ?? Mixed.Value; set => smallCaps = value; }
        public int AllCaps { get => allCaps ?? Mixed.Value; set => allCaps = value; }
        public int StrikeThrough { get => strike ?? Mixed.Value; set => strike = value; }
        public int DoubleStrikeThrough { get => dstrike ?? Mixed.Value; set => dstrike = value; }
        public WdColorIndex ColorIndex { get => colorIndex ?? (WdColorIndex)Mixed.Value; set => colorIndex = value; }
        public WdUnderline Underline { get => underline ?? (WdUnderline)Mixed.Value; set => underline = value; }
        public float Size { get => size ?? Mixed.Value; set => size = value; }
        public string Name { get => name ?? ""; set => name = value; }
        public int Scaling { get => scaling ?? Mixed.Value; set => scaling = value; }
        public string NameOther { get => nameOther ?? ""; set => nameOther = value; }
        public string NameAscii { get => nameAscii ?? ""; set => nameAscii = value; }
        public string NameBi { get => nameBi ?? ""; set => nameBi = value; }
        public WdColor Color { get => color ?? (WdColor)Mixed.Value; set => color = value; }
        public void Reset() => Clear();
    }

    /// <summary>The paragraph formatting of the paragraphs a range touches.</summary>
    internal sealed class WordParagraphFormat : ParagraphFormat
    {
        private readonly Func<List<ParaProps>> _targets;
        public WordParagraphFormat(Func<List<ParaProps>> targets) { _targets = targets; }

        private float GetF(Func<ParaProps, float> get)
        {
            float? v = null;
            foreach (ParaProps p in _targets())
            {
                float x = get(p);
                if (v == null) v = x;
                else if (v != x) return Mixed.Value;
            }
            return v ?? 0f;
        }

        private int GetI(Func<ParaProps, int> get)
        {
            int? v = null;
            foreach (ParaProps p in _targets())
            {
                int x = get(p);
                if (v == null) v = x;
                else if (v != x) return Mixed.Value;
            }
            return v ?? 0;
        }

        private void Set(Action<ParaProps> change) { foreach (ParaProps p in _targets()) change(p); }

        public WdParagraphAlignment Alignment { get => (WdParagraphAlignment)GetI(p => (int)p.Alignment); set => Set(p => p.Alignment = value); }
        public int KeepTogether { get => GetI(p => p.KeepTogether); set => Set(p => p.KeepTogether = Mixed.Flag(value, p.KeepTogether)); }
        public int KeepWithNext { get => GetI(p => p.KeepWithNext); set => Set(p => p.KeepWithNext = Mixed.Flag(value, p.KeepWithNext)); }
        public float LeftIndent { get => GetF(p => p.LeftIndent); set => Set(p => p.LeftIndent = value); }
        public float RightIndent { get => GetF(p => p.RightIndent); set => Set(p => p.RightIndent = value); }
        public float FirstLineIndent { get => GetF(p => p.FirstLineIndent); set => Set(p => p.FirstLineIndent = value); }
        public float SpaceBefore { get => GetF(p => p.SpaceBefore); set => Set(p => p.SpaceBefore = value); }
        public float SpaceAfter { get => GetF(p => p.SpaceAfter); set => Set(p => p.SpaceAfter = value); }

        /// <summary>Single, 1.5 and double read 12, 18 and 24 points.</summary>
        public float LineSpacing
        {
            get => GetF(p => p.LineSpacing);
            set => Set(p =>
            {
                if (p.LineSpacingRule == WdLineSpacing.wdLineSpaceSingle || p.LineSpacingRule == WdLineSpacing.wdLineSpace1pt5
                    || p.LineSpacingRule == WdLineSpacing.wdLineSpaceDouble)
                    p.LineSpacingRule = WdLineSpacing.wdLineSpaceMultiple;
                p.LineSpacing = value;
                if (p.LineSpacingRule == WdLineSpacing.wdLineSpaceMultiple)
                {
                    if (value == 12f) p.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                    else if (value == 18f) p.LineSpacingRule = WdLineSpacing.wdLineSpace1pt5;
                    else if (value == 24f) p.LineSpacingRule = WdLineSpacing.wdLineSpaceDouble;
                }
            });
        }

        public WdLineSpacing LineSpacingRule
        {
            get => (WdLineSpacing)GetI(p => (int)p.LineSpacingRule);
            set => Set(p =>
            {
                p.LineSpacingRule = value;
                if (value == WdLineSpacing.wdLineSpaceSingle) p.LineSpacing = 12f;
                else if (value == WdLineSpacing.wdLineSpace1pt5) p.LineSpacing = 18f;
                else if (value == WdLineSpacing.wdLineSpaceDouble) p.LineSpacing = 24f;
                else if (value == WdLineSpacing.wdLineSpaceMultiple && p.LineSpacing <= 0) p.LineSpacing = 12f;
            });
        }

        public Borders Borders
        {
            get => new WordBorders(() => _targets().Select(p => new BorderTarget(p.Borders)), WordBorders.FourSides, null);
            // An assigned Borders object is ignored in this stub, whereas Word applies the
            // assigned borders to the paragraphs.
            set { }
        }

        public TabStops TabStops
        {
            get => new WordTabStops(_targets);
            // An assigned TabStops object is ignored in this stub, whereas Word applies the
            // assigned tab stops to the paragraphs.
            set { }
        }

        /// <summary>Back to the Normal style, in place (the paragraph keeps its identity).</summary>
        public void Reset()
        {
            // Every paragraph gets the defaults of a freshly built ParaProps here, whereas Word's
            // ParagraphFormat.Reset removes only manual paragraph formatting, so a paragraph falls
            // back to the formatting of its own style.
            var d = new ParaProps();
            Set(p =>
            {
                p.Alignment = d.Alignment; p.LeftIndent = d.LeftIndent; p.RightIndent = d.RightIndent; p.FirstLineIndent = d.FirstLineIndent;
                p.SpaceBefore = d.SpaceBefore; p.SpaceAfter = d.SpaceAfter; p.LineSpacing = d.LineSpacing; p.LineSpacingRule = d.LineSpacingRule;
                p.KeepWithNext = d.KeepWithNext; p.KeepTogether = d.KeepTogether; p.Borders = new BorderSet(); p.Tabs.Clear();
            });
        }

        internal static void CopyInto(ParagraphFormat from, ParagraphFormat to)
        {
            // Keep with next, keep together, borders and tab stops of the source are not copied
            // here, whereas assigning a ParagraphFormat in Word applies those as well.
            if (from == null) return;
            if ((int)from.Alignment != Mixed.Value) to.Alignment = from.Alignment;
            if (from.LeftIndent != Mixed.Value) to.LeftIndent = from.LeftIndent;
            if (from.RightIndent != Mixed.Value) to.RightIndent = from.RightIndent;
            if (from.FirstLineIndent != Mixed.Value) to.FirstLineIndent = from.FirstLineIndent;
            if (from.SpaceBefore != Mixed.Value) to.SpaceBefore = from.SpaceBefore;
            if (from.SpaceAfter != Mixed.Value) to.SpaceAfter = from.SpaceAfter;
            if ((int)from.LineSpacingRule != Mixed.Value) to.LineSpacingRule = from.LineSpacingRule;
            if (from.LineSpacing != Mixed.Value) to.LineSpacing = from.LineSpacing;
        }
    }

    /// <summary>A set of borders to read and write; a cell falls back to its table's borders for sides it doesn't set.</summary>
    internal sealed class BorderTarget
    {
        public readonly BorderSet Set;
        public readonly Func<WdBorderType, BorderProps> Fallback;
        public BorderTarget(BorderSet set, Func<WdBorderType, BorderProps> fallback = null) { Set = set; Fallback = fallback; }

        public BorderProps Read(WdBorderType side) =>
            Set.Sides.TryGetValue(side, out var b) ? b : Fallback?.Invoke(side) ?? new BorderProps();
    }

    internal sealed class WordBorders : Borders
    {
        public static readonly WdBorderType[] FourSides = { WdBorderType.wdBorderTop, WdBorderType.wdBorderLeft, WdBorderType.wdBorderBottom, WdBorderType.wdBorderRight };
        public static readonly WdBorderType[] SixSides = FourSides.Concat(new[] { WdBorderType.wdBorderHorizontal, WdBorderType.wdBorderVertical }).ToArray();

        private readonly Func<IEnumerable<BorderTarget>> _targets;
        private readonly WdBorderType[] _sides;
        private readonly Action<int> _afterEnable;

        public WordBorders(Func<IEnumerable<BorderTarget>> targets, WdBorderType[] sides, Action<int> afterEnable)
        {
            _targets = targets;
            _sides = sides;
            _afterEnable = afterEnable;
        }

        public IEnumerator GetEnumerator() => _sides.Select(s => (object)new WordBorder(_targets, s)).GetEnumerator();

        /// <summary>Nonzero puts a single 0.5 pt line on every side; 0 clears them all.</summary>
        public int Enable
        {
            get => _targets().All(t => _sides.All(s => t.Read(s).Style != WdLineStyle.wdLineStyleNone)) ? -1 : 0;
            set
            {
                foreach (BorderTarget t in _targets())
                    foreach (WdBorderType s in _sides)
                    {
                        BorderProps b = t.Set.Get(s);
                        b.Style = value != 0 ? WdLineStyle.wdLineStyleSingle : WdLineStyle.wdLineStyleNone;
                        if (value != 0) b.Width = WdLineWidth.wdLineWidth050pt;
                    }
                _afterEnable?.Invoke(value);
            }
        }

        public Border this[WdBorderType Index] => new WordBorder(_targets, Index);
    }

    internal sealed class WordBorder : Border
    {
        private readonly Func<IEnumerable<BorderTarget>> _targets;
        private readonly WdBorderType _side;
        public WordBorder(Func<IEnumerable<BorderTarget>> targets, WdBorderType side) { _targets = targets; _side = side; }

        private int Get(Func<BorderProps, int> get)
        {
            int? v = null;
            foreach (BorderTarget t in _targets())
            {
                int x = get(t.Read(_side));
                if (v == null) v = x;
                else if (v != x) return Mixed.Value;
            }
            return v ?? 0;
        }

        private void Set(Action<BorderProps> change) { foreach (BorderTarget t in _targets()) change(t.Set.Get(_side)); }

        public WdLineStyle LineStyle { get => (WdLineStyle)Get(b => (int)b.Style); set => Set(b => b.Style = value); }
        public WdLineWidth LineWidth { get => (WdLineWidth)Get(b => (int)b.Width); set => Set(b => b.Width = value); }
        public WdColor Color { get => (WdColor)Get(b => (int)b.Color); set => Set(b => b.Color = value); }
    }

    internal sealed class WordTabStops : TabStops
    {
        private readonly Func<List<ParaProps>> _targets;
        public WordTabStops(Func<List<ParaProps>> targets) { _targets = targets; }
        public IEnumerator GetEnumerator() => _targets().SelectMany(p => p.Tabs).Distinct().OrderBy(x => x).Cast<object>().GetEnumerator();
        public void ClearAll() { foreach (ParaProps p in _targets()) p.Tabs.Clear(); }
    }

    internal sealed class WordListFormat : ListFormat
    {
        private readonly WordRange _r;
        public WordListFormat(WordRange r) { _r = r; }
        public string ListString => _r.MarksIn().Select(p => p.ListString).FirstOrDefault() ?? "";
        /// <summary>
        /// NumberType is ignored here, and the list text is cleared on every paragraph mark in the
        /// range. Word removes only the kind of numbers that NumberType names, and all kinds when
        /// it is omitted.
        /// </summary>
        public void RemoveNumbers(ref object NumberType) { foreach (ParaProps p in _r.MarksIn()) p.ListString = ""; }
    }
}
