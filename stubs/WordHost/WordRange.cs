/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Word's Range: a live span [Start, End) of one story. Start and End are character offsets that
 * match Text one to one; they shift when text is inserted or deleted before them (see Story).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    internal sealed class WordRange : Range
    {
        internal readonly Story Story;
        internal int start, end;
        private WordFind _find;

        internal WordRange(Story story, int start, int end)
        {
            Story = story;
            this.start = story.Clamp(Math.Min(start, end));
            this.end = story.Clamp(Math.Max(start, end));
            story.Register(this);
        }

        internal WordDocument Doc => Story.Doc;
        internal StoryIndex Idx => Story.Index;

        public string Text
        {
            get => Story.Slice(start, end);
            set => SetText(value);
        }

        public int Start
        {
            get => start;
            set { start = Story.Clamp(value); if (end < start) end = start; }
        }

        public int End
        {
            get => end;
            set { end = Story.Clamp(value); if (start > end) start = end; }
        }

        public Font Font
        {
            get => new WordFont(Dup());
            set => WordFont.CopyInto(value, new WordFont(Dup()));
        }

        public Range Duplicate => Dup();
        internal WordRange Dup() => new WordRange(Story, start, end);
        public WdStoryType StoryType => Story.Type;
        public Tables Tables => new WordTables(Story, Dup());
        public Words Words => new WordWords(Dup());
        public Characters Characters => new WordCharacters(Dup());
        public Cells Cells => new WordCells(() => CellsIn().ToList());
        public Sections Sections => new WordSections(Doc, Story.Type == WdStoryType.wdMainTextStory ? Dup() : null, OwnerSection());
        public Paragraphs Paragraphs => new WordParagraphs(Story, Dup());
        public Fields Fields => new WordFields(Story, Dup());
        public ListFormat ListFormat => new WordListFormat(Dup());
        public Find Find => _find ?? (_find = new WordFind(this));
        public InlineShapes InlineShapes => new WordInlineShapes(Dup());
        public ShapeRange ShapeRange => new WordShapeRange(Doc.State.Shapes.Where(s => s.Anchor.Story == Story
            && (start == end ? s.Anchor.start == start : s.Anchor.start >= start && s.Anchor.start < end)).ToList(), Doc);
        public Document Document => Doc;
        public OMaths OMaths => new WordNone();
        public ContentControls ContentControls => new WordNone();
        public string WordOpenXML => WordFiles.RangeXml(this);

        public ParagraphFormat ParagraphFormat
        {
            get => new WordParagraphFormat(MarksIn);
            set => WordParagraphFormat.CopyInto(value, new WordParagraphFormat(MarksIn));
        }

        public PageSetup PageSetup
        {
            get => new WordPageSetup(SectionsIn);
            set => WordPageSetup.CopyInto(value, new WordPageSetup(SectionsIn));
        }

        public WdCharacterCase Case
        {
            get
            {
                string t = Text;
                if (!t.Any(char.IsLetter)) return WdCharacterCase.wdLowerCase;
                if (t.Where(char.IsLetter).All(char.IsUpper)) return WdCharacterCase.wdUpperCase;
                if (t.Where(char.IsLetter).All(char.IsLower)) return WdCharacterCase.wdLowerCase;
                return WdCharacterCase.wdNextCase;
            }
            set
            {
                string t = Text, changed;
                switch (value)
                {
                    case WdCharacterCase.wdUpperCase: changed = t.ToUpperInvariant(); break;
                    case WdCharacterCase.wdLowerCase: changed = t.ToLowerInvariant(); break;
                    case WdCharacterCase.wdTitleWord: changed = TitleCase(t, eachWord: true); break;
                    case WdCharacterCase.wdTitleSentence: changed = TitleCase(t, eachWord: false); break;
                    case WdCharacterCase.wdToggleCase:
                        changed = new string(t.Select(c => char.IsUpper(c) ? char.ToLowerInvariant(c) : char.ToUpperInvariant(c)).ToArray());
                        break;
                    // Any other value, such as wdNextCase, returns here and leaves the text as it
                    // is in this stub, unlike Word, where wdNextCase changes the case of the
                    // range.
                    default: return;
                }
                // The letters change in place; their formatting and every offset stay.
                for (int i = 0; i < t.Length && i < changed.Length; i++)
                    if (t[i] != changed[i]) Story.SetChar(start + i, changed[i]);
            }
        }

        private static string TitleCase(string t, bool eachWord)
        {
            var chars = t.ToLowerInvariant().ToCharArray();
            bool startOfWord = true;
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsLetter(chars[i]))
                {
                    if (startOfWord) chars[i] = char.ToUpperInvariant(chars[i]);
                    startOfWord = false;
                }
                else if (eachWord ? !char.IsLetterOrDigit(chars[i]) : ".!?\r".IndexOf(chars[i]) >= 0) startOfWord = true;
            }
            return new string(chars);
        }

        public WdColorIndex HighlightColorIndex
        {
            get => (WdColorIndex)WordFont.Common(FontsIn(), f => (int)f.Highlight);
            set => Story.ChangeFont(start, end, f => f.Highlight = value);
        }

        public int NoProofing
        {
            get => WordFont.Common(FontsIn(), f => f.NoProofing);
            set => Story.ChangeFont(start, end, f => f.NoProofing = value != 0 ? -1 : 0);
        }

        public WdUnderline Underline
        {
            get => (WdUnderline)WordFont.Common(FontsIn(), f => (int)f.Underline);
            set => Story.ChangeFont(start, end, f => f.Underline = value);
        }

        /// <summary>The next story of the same kind: the next section's own header or footer, the next shape's text frame.</summary>
        public Range NextStoryRange
        {
            get
            {
                if (Story.Owner is SectionData sec)
                {
                    bool header = IsHeaderStory(Story.Type);
                    var sections = Doc.State.Main.Index.Sections;
                    int k = sections.FindIndex(s => s.Key == sec);
                    for (int j = k + 1; k >= 0 && j < sections.Count; j++)
                    {
                        HeaderFooterData slot = sections[j].Key.Slot(header, Story.HeaderIndex);
                        if (!slot.LinkToPrevious && slot.Story != null) return slot.Story.All();
                    }
                    return null;
                }
                if (Story.Owner is ShapeData shape)
                {
                    int k = Doc.State.Shapes.IndexOf(shape);
                    ShapeData next = Doc.State.Shapes.Skip(k + 1).FirstOrDefault(s => s.Text != null);
                    return next?.Text.All();
                }
                return null;
            }
        }

        internal static bool IsHeaderStory(WdStoryType t) =>
            t == WdStoryType.wdPrimaryHeaderStory || t == WdStoryType.wdFirstPageHeaderStory || t == WdStoryType.wdEvenPagesHeaderStory;

        // ---- what the range covers ----

        internal IEnumerable<FontProps> FontsIn()
        {
            if (start == end) { yield return Story.FontForInsert(start); yield break; }
            for (int i = start; i < end; i++) yield return Story.Info[i].Font;
        }

        internal List<ParaProps> MarksIn()
        {
            StoryIndex idx = Idx;
            var list = new List<ParaProps>();
            foreach (int p in idx.ParasIn(start, end))
            {
                int m = idx.Paras[p].Mark;
                if (m >= 0 && Story.Info[m].Para != null) list.Add(Story.Info[m].Para);
            }
            return list;
        }

        internal IEnumerable<CellData> CellsIn()
        {
            StoryIndex idx = Idx;
            foreach (TableData t in idx.Tables)
                foreach (CellData c in t.Cells)
                    if (idx.Cells.TryGetValue(c, out Span s) && s.Overlaps(start, end)) yield return c;
        }

        private SectionData OwnerSection() => Story.Owner as SectionData ?? (Story.Owner as ShapeData)?.Anchor.Story.Owner as SectionData;

        internal List<SectionData> SectionsIn()
        {
            if (Story.Type == WdStoryType.wdMainTextStory)
                return Idx.Sections.Where(s => s.Value.Overlaps(start, end) || (start == end && start == s.Value.End && s.Value.End == Story.Length))
                    .Select(s => s.Key).Distinct().ToList();
            if (Story.Owner is ShapeData shape) return shape.Anchor.SectionsIn();
            if (Story.Owner is CommentData c) return c.Scope.SectionsIn();
            return new List<SectionData> { (SectionData)Story.Owner };
        }

        // ---- editing ----

        private void SetText(string value)
        {
            string text = Story.Normalize(value);
            int a = start, b = end, keptMark = 0;
            // Typed text takes the formatting of the first character it replaces.
            FontProps font = b > a ? Story.Info[a].Font : null;
            // "...\r" over a whole paragraph keeps that paragraph's mark and its formatting.
            if (b > a && text.EndsWith("\r") && Story[b - 1] == '\r' && Story.Info[b - 1].Cell == null)
            {
                b--;
                text = text.Substring(0, text.Length - 1);
                keptMark = 1;
            }
            Story.Delete(a, b);
            int pos = a;
            int n = Story.Insert(ref pos, text, font);
            start = pos;
            end = Story.Clamp(pos + n + keptMark);
        }

        public void SetRange(int Start, int End)
        {
            start = Story.Clamp(Math.Min(Start, End));
            end = Story.Clamp(Math.Max(Start, End));
        }

        public void Collapse(ref object Direction)
        {
            if (Arg.Int(Direction, (int)WdCollapseDirection.wdCollapseStart) == (int)WdCollapseDirection.wdCollapseEnd) start = end;
            else end = start;
        }

        public void InsertBefore(string Text)
        {
            int length = end - start, pos = start;
            int n = Story.Insert(ref pos, Text);
            start = pos;
            end = Story.Clamp(pos + n + length);
        }

        public void InsertAfter(string Text)
        {
            string text = Story.Normalize(Text);
            int pos = InsertAfterPosition();
            // After a paragraph mark, "text\r" goes in as "\rtext" before that mark (as Enter at
            // the end of the paragraph would): the new paragraph is formatted like this one.
            if (pos > 0 && Story[pos - 1] == '\r' && Story.Info[pos - 1].Cell == null && text.EndsWith("\r"))
            {
                pos--;
                text = "\r" + text.Substring(0, text.Length - 1);
            }
            int n = Story.Insert(ref pos, text);
            if (end < pos + n) end = pos + n;
        }

        /// <summary>After the range; for a range in one table cell, before that cell's end mark.</summary>
        private int InsertAfterPosition()
        {
            int pos = end;
            if (pos > 0 && Story[pos - 1] == '\a')
            {
                CellData cell = Story.Info[pos - 1].Cell;
                Span table = Idx.TableSpans[cell.Table];
                if (!(start <= table.Start && end >= table.End)) pos -= 2;
            }
            return pos;
        }

        public void InsertParagraphAfter() => InsertAfter("\r");
        public void InsertParagraphBefore() => InsertBefore("\r");

        public int MoveEnd(ref object Unit, ref object Count)
        {
            int unit = Arg.Int(Unit, (int)WdUnits.wdCharacter), count = Arg.Int(Count, 1), old = end;
            switch ((WdUnits)unit)
            {
                case WdUnits.wdStory:
                    End = count > 0 ? Story.Length : 0;
                    return end != old ? 1 : 0;
                case WdUnits.wdParagraph:
                    {
                        int moved = 0;
                        for (; moved < Math.Abs(count); moved++)
                        {
                            StoryIndex idx = Idx;
                            int target = count > 0
                                ? idx.Paras[idx.ParaAt(end)].End
                                : (end > 0 ? idx.Paras[idx.ParaAt(end - 1)].Start : 0);
                            if (target == end) break;
                            End = target;
                        }
                        return count > 0 ? moved : -moved;
                    }
                case WdUnits.wdWord:
                    {
                        var words = WordWords.Spans(Story, 0, Story.Length);
                        int moved = 0;
                        for (; moved < Math.Abs(count); moved++)
                        {
                            int target = count > 0
                                ? words.Where(w => w.End > end).Select(w => w.End).DefaultIfEmpty(end).First()
                                : words.Where(w => w.Start < end).Select(w => w.Start).DefaultIfEmpty(end).Last();
                            if (target == end) break;
                            End = target;
                        }
                        return count > 0 ? moved : -moved;
                    }
                // Every other unit, such as wdSentence, wdLine or wdCell, moves the end by Count
                // characters in this stub, unlike Word, which moves it by the given unit.
                default:
                    End = end + count;
                    return end - old;
            }
        }

        /// <summary>
        /// A page or column break replaces the range and the range collapses after it; a line break
        /// too. A section break goes in just before the range: the text before it becomes a section
        /// of its own, with a copy of this section's page setup, headers and footers; the section
        /// after it keeps this section's setup, starts as the break says, and its headers and
        /// footers link to the previous ones.
        /// </summary>
        public void InsertBreak(ref object Type)
        {
            var type = (WdBreakType)Arg.Int(Type, (int)WdBreakType.wdPageBreak);
            if (type == WdBreakType.wdLineBreak || type == WdBreakType.wdPageBreak || type == WdBreakType.wdColumnBreak)
            {
                SetText(type == WdBreakType.wdLineBreak ? "\v" : type == WdBreakType.wdPageBreak ? "\f" : "\u000E");
                start = end;
                return;
            }
            if (Story.Type != WdStoryType.wdMainTextStory) throw Errors.Word("This method or property is not available because the object refers to a header, footer or text frame.");
            int pos = start == Story.Length ? Story.Length - 1 : start;
            if (Story.Info[pos].Cell != null && (pos == 0 || Story.Info[pos - 1].Cell == Story.Info[pos].Cell))
                throw Errors.Word("A section break can't be inserted inside a table.");
            StoryIndex idx = Idx;
            SectionData current = idx.Sections[idx.SectionAt(pos)].Key;
            SectionData before = DocState.CloneSection(current, new Dictionary<object, object>());
            for (int i = 0; i < 3; i++)
            {
                current.Headers[i].LinkToPrevious = true;
                current.Footers[i].LinkToPrevious = true;
            }
            current.Setup.SectionStart = type == WdBreakType.wdSectionBreakContinuous ? WdSectionStart.wdSectionContinuous
                : type == WdBreakType.wdSectionBreakEvenPage ? WdSectionStart.wdSectionEvenPage
                : type == WdBreakType.wdSectionBreakOddPage ? WdSectionStart.wdSectionOddPage
                : WdSectionStart.wdSectionNewPage;
            var info = new CharInfo { Font = Story.FontForInsert(pos), Para = Story.ParaForInsert(pos).Clone(), Tag = before };
            int length = end - start;
            Story.InsertRaw(pos, "\f", new[] { info });
            start = pos + 1;
            end = Story.Clamp(start + length);
        }

        public int Delete(ref object Unit, ref object Count)
        {
            int unit = Arg.Int(Unit, (int)WdUnits.wdCharacter), count = Arg.Int(Count, 1);
            int a = start, b = end;
            if (a == b)
            {
                if (count == 0) return 0;
                // Only words and paragraphs are measured by their own spans here; every other
                // unit, such as wdSentence, deletes Count characters in this stub, unlike Word,
                // which deletes that many of the given unit.
                if (unit == (int)WdUnits.wdWord)
                {
                    var words = WordWords.Spans(Story, 0, Story.Length);
                    if (count > 0) b = words.Where(w => w.End > a).Select(w => w.End).Take(count).DefaultIfEmpty(a).Last();
                    else a = words.Where(w => w.Start < a).Select(w => w.Start).Reverse().Take(-count).DefaultIfEmpty(a).Last();
                }
                else if (unit == (int)WdUnits.wdParagraph)
                {
                    StoryIndex idx = Idx;
                    if (count > 0) b = idx.Paras[Math.Min(idx.Paras.Count - 1, idx.ParaAt(a) + count - 1)].End;
                    else a = idx.Paras[Math.Max(0, idx.ParaAt(a) + count)].Start;
                }
                else if (count > 0) b = a + count;
                else a = a + count;
            }
            int removed = Story.Delete(a, b);
            start = end = Story.Clamp(a);
            return removed == 0 ? 0 : unit == (int)WdUnits.wdCharacter && a + Math.Abs(count) == b ? removed : 1;
        }

        public int ComputeStatistics(WdStatistic Statistic) => WordLayout.Statistic(Story, start, end, Statistic);

        public object get_Information(WdInformation Type) => WordLayout.Information(Story, start, end, Type);

        public void Select() => Doc.SelectRange(Story, start, end);

        public override string ToString() => "[" + start + "," + end + ") " + Text;
    }

    /// <summary>Reading Word's optional VARIANT arguments: Missing (or null) takes the default.</summary>
    internal static class Arg
    {
        public static bool Given(object o) => o != null && !(o is Missing) && !(o is System.Runtime.InteropServices.ErrorWrapper);
        public static int Int(object o, int fallback) => Given(o) ? Convert.ToInt32(o) : fallback;
        public static bool Bool(object o, bool fallback) => Given(o) ? (o is bool b ? b : Convert.ToInt32(o) != 0) : fallback;
        public static string Str(object o, string fallback) => Given(o) ? Convert.ToString(o, Inv.C) : fallback;
    }
}
