/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Word's sections: the main text breaks into sections at section-break characters ("\f" that
 * carry the section before them; the last section's properties belong to the document). Each
 * section has its page setup, page numbering and headers and footers (primary, first page, even
 * pages); a header or footer of a later section links to the previous one until unlinked.
 * HeaderFooter.Shapes is, as in Word, every shape in every header and footer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    /// <summary>
    /// Sections here are views over the document's list of section records: a collection, section
    /// or page setup rebuilds its target list each time it is used, so a wrapper holds no copy and
    /// sees later edits. A page setup over several sections writes to each of them, and any read
    /// where their values differ gives 9999999. A header or footer that links to the previous
    /// section shows the story of the nearest earlier unlinked section, and unlinking gives it a
    /// copy of that story.
    /// </summary>
    internal sealed class WordSections : Sections
    {
        private readonly WordDocument _d;
        private readonly WordRange _scope;
        private readonly SectionData _only;

        /// <param name="scope">A main-text range: its sections. Else <paramref name="only"/>, else all.</param>
        public WordSections(WordDocument d, WordRange scope, SectionData only) { _d = d; _scope = scope; _only = only; }

        private List<SectionData> List() => _scope != null ? _scope.SectionsIn()
            : _only != null ? new List<SectionData> { _only }
            : _d.State.Main.Index.Sections.Select(s => s.Key).ToList();

        public int Count => List().Count;
        public IEnumerator GetEnumerator() => List().Select(s => (object)new WordSection(_d, s)).ToList().GetEnumerator();

        public Section this[int Index]
        {
            get
            {
                var list = List();
                if (Index < 1 || Index > list.Count) throw Errors.BadIndex();
                return new WordSection(_d, list[Index - 1]);
            }
        }
    }

    internal sealed class WordSection : Section
    {
        private readonly WordDocument _d;
        internal readonly SectionData Data;
        public WordSection(WordDocument d, SectionData data) { _d = d; Data = data; }

        internal static int IndexOf(WordDocument d, SectionData data) =>
            d.State.Main.Index.Sections.FindIndex(s => s.Key == data);

        public Range Range
        {
            get
            {
                var sections = _d.State.Main.Index.Sections;
                int k = sections.FindIndex(s => s.Key == Data);
                if (k < 0) throw Errors.Word("The object has been deleted.");
                return new WordRange(_d.State.Main, sections[k].Value.Start, sections[k].Value.End);
            }
        }

        public PageSetup PageSetup
        {
            get => new WordPageSetup(() => new List<SectionData> { Data });
            set => WordPageSetup.CopyInto(value, PageSetup);
        }

        public HeadersFooters Headers => new WordHeadersFooters(_d, Data, true);
        public HeadersFooters Footers => new WordHeadersFooters(_d, Data, false);
        public int Index => IndexOf(_d, Data) + 1;
    }

    /// <summary>The page setup of one or more sections; a read over differing sections gives 9999999.</summary>
    internal sealed class WordPageSetup : PageSetup
    {
        private readonly Func<List<SectionData>> _targets;
        public WordPageSetup(Func<List<SectionData>> targets) { _targets = targets; }

        private float F(Func<PageSetupData, float> get)
        {
            var values = _targets().Select(s => get(s.Setup)).Distinct().ToList();
            return values.Count == 1 ? values[0] : values.Count == 0 ? 0f : Mixed.Value;
        }

        private int I(Func<PageSetupData, int> get)
        {
            var values = _targets().Select(s => get(s.Setup)).Distinct().ToList();
            return values.Count == 1 ? values[0] : values.Count == 0 ? 0 : Mixed.Value;
        }

        private void Set(Action<PageSetupData> change) { foreach (SectionData s in _targets()) change(s.Setup); }

        public float TopMargin { get => F(p => p.TopMargin); set => Set(p => p.TopMargin = value); }
        public float BottomMargin { get => F(p => p.BottomMargin); set => Set(p => p.BottomMargin = value); }
        public float LeftMargin { get => F(p => p.LeftMargin); set => Set(p => p.LeftMargin = value); }
        public float RightMargin { get => F(p => p.RightMargin); set => Set(p => p.RightMargin = value); }
        public float Gutter { get => F(p => p.Gutter); set => Set(p => p.Gutter = value); }
        public float HeaderDistance { get => F(p => p.HeaderDistance); set => Set(p => p.HeaderDistance = value); }
        public float FooterDistance { get => F(p => p.FooterDistance); set => Set(p => p.FooterDistance = value); }

        /// <summary>Setting a width or height makes the paper size the standard one it matches, or custom.</summary>
        public float PageWidth { get => F(p => p.PageWidth); set => Set(p => { p.PageWidth = value; p.MatchPaperSize(); }); }
        public float PageHeight { get => F(p => p.PageHeight); set => Set(p => { p.PageHeight = value; p.MatchPaperSize(); }); }

        /// <summary>Changing the orientation swaps the page's width and height.</summary>
        public WdOrientation Orientation
        {
            get => (WdOrientation)I(p => (int)p.Orientation);
            set => Set(p =>
            {
                if (p.Orientation == value) return;
                p.Orientation = value;
                float w = p.PageWidth;
                p.PageWidth = p.PageHeight;
                p.PageHeight = w;
            });
        }

        /// <summary>A standard size sets the width and height, the right way round for the orientation.</summary>
        public WdPaperSize PaperSize
        {
            get => (WdPaperSize)I(p => (int)p.PaperSize);
            set => Set(p =>
            {
                p.PaperSize = value;
                if (!PageSetupData.SizeOf(value, out float w, out float h)) return;
                bool landscape = p.Orientation == WdOrientation.wdOrientLandscape;
                p.PageWidth = landscape ? h : w;
                p.PageHeight = landscape ? w : h;
            });
        }

        public int MirrorMargins { get => I(p => p.MirrorMargins); set => Set(p => p.MirrorMargins = value != 0 ? -1 : 0); }
        public int DifferentFirstPageHeaderFooter { get => I(p => p.DifferentFirstPageHeaderFooter); set => Set(p => p.DifferentFirstPageHeaderFooter = value != 0 ? -1 : 0); }
        public int OddAndEvenPagesHeaderFooter { get => I(p => p.OddAndEvenPagesHeaderFooter); set => Set(p => p.OddAndEvenPagesHeaderFooter = value != 0 ? -1 : 0); }
        public WdVerticalAlignment VerticalAlignment { get => (WdVerticalAlignment)I(p => (int)p.VerticalAlignment); set => Set(p => p.VerticalAlignment = value); }
        public WdSectionStart SectionStart { get => (WdSectionStart)I(p => (int)p.SectionStart); set => Set(p => p.SectionStart = value); }
        public int SuppressEndnotes { get => I(p => p.SuppressEndnotes); set => Set(p => p.SuppressEndnotes = value != 0 ? -1 : 0); }
        public bool TwoPagesOnOne { get => I(p => p.TwoPagesOnOne ? 1 : 0) == 1; set => Set(p => p.TwoPagesOnOne = value); }
        public WdGutterStyle GutterPos { get => (WdGutterStyle)I(p => (int)p.GutterPos); set => Set(p => p.GutterPos = value); }

        public LineNumbering LineNumbering
        {
            get => new WordLineNumbering(this, _targets);
            set
            {
                if (value == null) return;
                LineNumbering to = LineNumbering;
                to.Active = value.Active;
                to.CountBy = value.CountBy;
                to.DistanceFromText = value.DistanceFromText;
                to.RestartMode = value.RestartMode;
                to.StartingNumber = value.StartingNumber;
            }
        }

        public TextColumns TextColumns
        {
            get => new WordTextColumns(_targets);
            set
            {
                if (value == null) return;
                var columns = new List<TextColumnData>();
                for (int i = 1; i <= value.Count; i++) columns.Add(new TextColumnData { Width = value[i].Width, SpaceAfter = value[i].SpaceAfter });
                Set(p => p.Columns = columns.Select(c => new TextColumnData { Width = c.Width, SpaceAfter = c.SpaceAfter }).ToList());
            }
        }

        internal static void CopyInto(PageSetup from, PageSetup to)
        {
            if (from == null) return;
            if ((int)from.Orientation != Mixed.Value) to.Orientation = from.Orientation;
            if (from.PageWidth != Mixed.Value) to.PageWidth = from.PageWidth;
            if (from.PageHeight != Mixed.Value) to.PageHeight = from.PageHeight;
            if (from.TopMargin != Mixed.Value) to.TopMargin = from.TopMargin;
            if (from.BottomMargin != Mixed.Value) to.BottomMargin = from.BottomMargin;
            if (from.LeftMargin != Mixed.Value) to.LeftMargin = from.LeftMargin;
            if (from.RightMargin != Mixed.Value) to.RightMargin = from.RightMargin;
            if (from.Gutter != Mixed.Value) to.Gutter = from.Gutter;
            if (from.HeaderDistance != Mixed.Value) to.HeaderDistance = from.HeaderDistance;
            if (from.FooterDistance != Mixed.Value) to.FooterDistance = from.FooterDistance;
            if (from.MirrorMargins != Mixed.Value) to.MirrorMargins = from.MirrorMargins;
        }
    }

    internal sealed class WordLineNumbering : LineNumbering
    {
        private readonly WordPageSetup _owner;
        private readonly Func<List<SectionData>> _targets;
        public WordLineNumbering(WordPageSetup owner, Func<List<SectionData>> targets) { _owner = owner; _targets = targets; }

        private PageSetupData First => _targets().Select(s => s.Setup).FirstOrDefault() ?? new PageSetupData();
        private void Set(Action<PageSetupData> change) { foreach (SectionData s in _targets()) change(s.Setup); }

        public WdNumberingRule RestartMode { get => First.LineNumberingRestart; set => Set(p => p.LineNumberingRestart = value); }
        public int StartingNumber { get => First.LineNumberingStart; set => Set(p => p.LineNumberingStart = value); }
        public float DistanceFromText { get => First.LineNumberingDistance; set => Set(p => p.LineNumberingDistance = value); }
        public int CountBy { get => First.LineNumberingCountBy; set => Set(p => p.LineNumberingCountBy = value); }
        public int Active { get => First.LineNumberingActive; set => Set(p => p.LineNumberingActive = value != 0 ? -1 : 0); }
    }

    internal sealed class WordTextColumns : TextColumns
    {
        private readonly Func<List<SectionData>> _targets;
        public WordTextColumns(Func<List<SectionData>> targets) { _targets = targets; }

        private PageSetupData First => _targets().Select(s => s.Setup).FirstOrDefault() ?? new PageSetupData();
        public int Count => First.Columns.Count;
        public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => (object)this[i]).ToList().GetEnumerator();

        public TextColumn this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count) throw Errors.BadIndex();
                return new WordTextColumn(First.Columns[Index - 1]);
            }
        }

        /// <summary>Equal columns over the text width, 36 pt apart.</summary>
        public void SetCount(int NumColumns)
        {
            if (NumColumns < 1 || NumColumns > 45) throw Errors.Word("The number must be between 1 and 45.");
            foreach (SectionData s in _targets())
            {
                const float space = 36f;
                float width = (s.Setup.TextWidth - space * (NumColumns - 1)) / NumColumns;
                s.Setup.Columns = Enumerable.Range(0, NumColumns)
                    .Select(i => new TextColumnData { Width = width, SpaceAfter = i < NumColumns - 1 ? space : 0f }).ToList();
            }
        }
    }

    internal sealed class WordTextColumn : TextColumn
    {
        private readonly TextColumnData _c;
        public WordTextColumn(TextColumnData c) { _c = c; }
        public float Width { get => _c.Width; set => _c.Width = value; }
        public float SpaceAfter { get => _c.SpaceAfter; set => _c.SpaceAfter = value; }
    }

    internal sealed class WordHeadersFooters : HeadersFooters
    {
        private static readonly WdHeaderFooterIndex[] All =
            { WdHeaderFooterIndex.wdHeaderFooterPrimary, WdHeaderFooterIndex.wdHeaderFooterFirstPage, WdHeaderFooterIndex.wdHeaderFooterEvenPages };

        private readonly WordDocument _d;
        private readonly SectionData _sec;
        private readonly bool _header;
        public WordHeadersFooters(WordDocument d, SectionData sec, bool header) { _d = d; _sec = sec; _header = header; }

        public HeaderFooter this[WdHeaderFooterIndex Index]
        {
            get
            {
                if ((int)Index < 1 || (int)Index > 3) throw Errors.BadIndex();
                return new WordHeaderFooter(_d, _sec, _header, Index);
            }
        }

        public IEnumerator GetEnumerator() => All.Select(i => (object)new WordHeaderFooter(_d, _sec, _header, i)).ToList().GetEnumerator();
    }

    internal sealed class WordHeaderFooter : HeaderFooter
    {
        private readonly WordDocument _d;
        private readonly SectionData _sec;
        private readonly bool _header;
        private readonly WdHeaderFooterIndex _index;

        public WordHeaderFooter(WordDocument d, SectionData sec, bool header, WdHeaderFooterIndex index)
        {
            _d = d;
            _sec = sec;
            _header = header;
            _index = index;
        }

        internal static WdStoryType StoryTypeOf(bool header, WdHeaderFooterIndex index) =>
            index == WdHeaderFooterIndex.wdHeaderFooterFirstPage ? (header ? WdStoryType.wdFirstPageHeaderStory : WdStoryType.wdFirstPageFooterStory)
            : index == WdHeaderFooterIndex.wdHeaderFooterEvenPages ? (header ? WdStoryType.wdEvenPagesHeaderStory : WdStoryType.wdEvenPagesFooterStory)
            : (header ? WdStoryType.wdPrimaryHeaderStory : WdStoryType.wdPrimaryFooterStory);

        private int SectionIndex => WordSection.IndexOf(_d, _sec);

        /// <summary>The section whose story this header or footer shows: itself, or the one it links back to.</summary>
        internal static SectionData Effective(WordDocument d, SectionData sec, bool header, WdHeaderFooterIndex index)
        {
            var sections = d.State.Main.Index.Sections;
            int k = sections.FindIndex(s => s.Key == sec);
            while (k > 0 && sections[k].Key.Slot(header, index).LinkToPrevious) k--;
            return k < 0 ? sec : sections[k].Key;
        }

        internal static Story StoryOf(WordDocument d, SectionData owner, bool header, WdHeaderFooterIndex index)
        {
            HeaderFooterData slot = owner.Slot(header, index);
            if (slot.Story == null)
            {
                slot.Story = new Story(d, StoryTypeOf(header, index)) { Owner = owner, HeaderIndex = index };
                slot.Story.EnsureFinalMark();
            }
            return slot.Story;
        }

        public Range Range => StoryOf(_d, Effective(_d, _sec, _header, _index), _header, _index).All();

        public bool Exists
        {
            get => _index == WdHeaderFooterIndex.wdHeaderFooterPrimary
                || (_index == WdHeaderFooterIndex.wdHeaderFooterFirstPage ? _sec.Setup.DifferentFirstPageHeaderFooter : _sec.Setup.OddAndEvenPagesHeaderFooter) != 0;
            set
            {
                if (_index == WdHeaderFooterIndex.wdHeaderFooterFirstPage) _sec.Setup.DifferentFirstPageHeaderFooter = value ? -1 : 0;
                else if (_index == WdHeaderFooterIndex.wdHeaderFooterEvenPages) _sec.Setup.OddAndEvenPagesHeaderFooter = value ? -1 : 0;
            }
        }

        public PageNumbers PageNumbers => new WordPageNumbers(_sec);

        /// <summary>Unlinking gives the section a copy of the header or footer it showed.</summary>
        public bool LinkToPrevious
        {
            get => SectionIndex > 0 && _sec.Slot(_header, _index).LinkToPrevious;
            set
            {
                if (SectionIndex <= 0) return;
                HeaderFooterData slot = _sec.Slot(_header, _index);
                if (!value && slot.LinkToPrevious)
                {
                    Story shown = StoryOf(_d, Effective(_d, _sec, _header, _index), _header, _index);
                    slot.Story = DocState.CloneStory(shown, new Dictionary<object, object>(), _sec);
                }
                slot.LinkToPrevious = value;
            }
        }

        public Shapes Shapes => new WordShapes(_d, headersAndFooters: true, defaultStory: () => StoryOf(_d, Effective(_d, _sec, _header, _index), _header, _index));
    }

    internal sealed class WordPageNumbers : PageNumbers
    {
        private readonly SectionData _sec;
        public WordPageNumbers(SectionData sec) { _sec = sec; }

        public WdPageNumberStyle NumberStyle { get => _sec.NumberStyle; set => _sec.NumberStyle = value; }
        public bool RestartNumberingAtSection { get => _sec.RestartNumbering; set => _sec.RestartNumbering = value; }
        public int StartingNumber { get => _sec.StartingNumber; set => _sec.StartingNumber = value; }
        /// <summary>
        /// This yields nothing, unlike Word, whose PageNumbers collection lists the page numbers
        /// added to the header or footer.
        /// </summary>
        public IEnumerator GetEnumerator() { yield break; }
    }
}
