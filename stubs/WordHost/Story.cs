/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * A story is one run of text as Word keeps it: the main text, a header or footer, a text frame
 * or a comment. Each character carries its formatting; paragraph marks ("\r", and a section
 * break "\f") carry their paragraph's formatting; a table cell ends with "\r\a" and every
 * character of a cell points at the cell (the table tracks its rows and cells); a field's result
 * characters point at the field. Every story ends with a paragraph mark that can't be deleted.
 * Ranges over a story are live: their Start and End shift when text is inserted or deleted
 * before them, as Word's do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    internal struct CharInfo
    {
        public FontProps Font;
        /// <summary>Set on paragraph marks: "\r" and section breaks.</summary>
        public ParaProps Para;
        /// <summary>Set on every character inside a table cell, its "\r\a" end included.</summary>
        public CellData Cell;
        /// <summary>SectionData on a section break, FieldData on a field's result, InlineShapeData on a picture.</summary>
        public object Tag;
    }

    internal struct Span
    {
        public int Start, End;
        public Span(int start, int end) { Start = start; End = end; }
        public bool Overlaps(int a, int b) => a == b ? Start <= a && a < End : Start < b && End > a;
    }

    internal struct ParaSpan
    {
        /// <summary>End is after the mark (and after the "\a" of a cell end); Mark is the mark's index.</summary>
        public int Start, End, Mark;
    }

    internal sealed class Story
    {
        public readonly WordDocument Doc;
        public readonly WdStoryType Type;
        /// <summary>The SectionData of a header or footer, the ShapeData of a text frame, the CommentData of a comment.</summary>
        public object Owner;
        public WdHeaderFooterIndex HeaderIndex;
        public int Version;

        private readonly StringBuilder _chars = new StringBuilder();
        internal readonly List<CharInfo> Info = new List<CharInfo>();
        private readonly List<WeakReference> _live = new List<WeakReference>();
        private StoryIndex _index;

        public Story(WordDocument doc, WdStoryType type)
        {
            Doc = doc;
            Type = type;
        }

        public int Length => _chars.Length;
        public string Text => _chars.ToString();
        public char this[int i] => _chars[i];
        public string Slice(int start, int end) => end > start ? _chars.ToString(start, end - start) : "";
        public int Clamp(int pos) => pos < 0 ? 0 : pos > Length ? Length : pos;

        public StoryIndex Index
        {
            get
            {
                if (_index == null || _index.Version != Version) _index = new StoryIndex(this);
                return _index;
            }
        }

        public bool IsMark(int i) => _chars[i] == '\r' || (_chars[i] == '\f' && Info[i].Tag is SectionData);

        public void Register(WordRange range)
        {
            if (_live.Count > 256 && _live.Count % 256 == 0) _live.RemoveAll(w => !w.IsAlive);
            _live.Add(new WeakReference(range));
        }

        private void ForEachLive(Action<WordRange> adjust)
        {
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                if (_live[i].Target is WordRange r) adjust(r);
                else _live.RemoveAt(i);
            }
        }

        // ---- raw edits: these alone change the text, and they shift the live ranges ----

        internal void InsertRaw(int pos, string text, IList<CharInfo> infos)
        {
            if (text.Length == 0) return;
            _chars.Insert(pos, text);
            Info.InsertRange(pos, infos);
            Version++;
            int n = text.Length;
            // Text inserted at a range's start goes inside it (as in a bookmark); at its end, outside.
            ForEachLive(r =>
            {
                if (r.start > pos) r.start += n;
                if (r.end > pos) r.end += n;
            });
        }

        internal void RemoveRaw(int start, int end)
        {
            if (end <= start) return;
            _chars.Remove(start, end - start);
            Info.RemoveRange(start, end - start);
            Version++;
            int n = end - start;
            Func<int, int> map = x => x <= start ? x : x >= end ? x - n : start;
            ForEachLive(r =>
            {
                r.start = map(r.start);
                r.end = map(r.end);
            });
        }

        internal void SetInfo(int i, CharInfo info) => Info[i] = info;

        /// <summary>Changes one character in place (a case change): formatting and offsets stay.</summary>
        internal void SetChar(int i, char c)
        {
            _chars[i] = c;
            Version++;
        }

        public WordRange All() => new WordRange(this, 0, Length);

        /// <summary>Takes another story's text and formatting (an undo); live ranges stay, clamped (at the end if they were).</summary>
        internal void RestoreFrom(Story other)
        {
            int old = Length;
            _chars.Clear();
            _chars.Append(other.Text);
            Info.Clear();
            Info.AddRange(other.Info);
            Version++;
            int n = Length;
            ForEachLive(r =>
            {
                r.start = r.start == old ? n : Math.Min(r.start, n);
                r.end = r.end == old ? n : Math.Min(r.end, n);
            });
        }

        /// <summary>Applies a change to the font of every character in [start, end).</summary>
        public void ChangeFont(int start, int end, Action<FontProps> change)
        {
            var made = new Dictionary<FontProps, FontProps>();
            for (int i = start; i < end && i < Length; i++)
            {
                CharInfo ci = Info[i];
                if (!made.TryGetValue(ci.Font, out FontProps changed)) made[ci.Font] = changed = ci.Font.With(change);
                ci.Font = changed;
                Info[i] = ci;
            }
        }

        // ---- Word's editing rules ----

        /// <summary>Word's "\r\n" and "\n" make one paragraph mark; "\a" (a cell end) can't be typed.</summary>
        public static string Normalize(string text) =>
            (text ?? "").Replace("\r\n", "\r").Replace('\n', '\r').Replace("\a", "");

        /// <summary>
        /// Inserts text the way typing does: it takes the formatting of the character before it in
        /// the paragraph (or the one after it at a paragraph start), goes into the cell at pos, and
        /// each "\r" makes a paragraph formatted like the one it splits. Nothing goes after the
        /// final paragraph mark, so pos may move back by one; it is returned through pos.
        /// </summary>
        public int Insert(ref int pos, string text, FontProps font = null, object tag = null)
        {
            text = Normalize(text);
            pos = Clamp(pos);
            if (pos == Length && Length > 0) pos = Length - 1;
            if (text.Length == 0) return 0;
            FontProps f = font ?? FontForInsert(pos);
            CellData cell = pos < Length ? Info[pos].Cell : null;
            ParaProps para = ParaForInsert(pos);
            var infos = new CharInfo[text.Length];
            for (int i = 0; i < text.Length; i++)
                infos[i] = new CharInfo { Font = f, Cell = cell, Para = text[i] == '\r' ? para.Clone() : null, Tag = tag };
            InsertRaw(pos, text, infos);
            return text.Length;
        }

        public FontProps FontForInsert(int pos)
        {
            if (pos > 0 && pos - 1 < Length && !IsMark(pos - 1) && _chars[pos - 1] != '\a') return Info[pos - 1].Font;
            if (pos < Length) return Info[pos].Font;
            return Length > 0 ? Info[Length - 1].Font : FontProps.Default;
        }

        /// <summary>The formatting of the paragraph holding pos (the last one at the story's end).</summary>
        public ParaProps ParaForInsert(int pos)
        {
            StoryIndex idx = Index;
            int p = idx.ParaAt(pos);
            if (p < 0) return new ParaProps();
            int mark = idx.Paras[p].Mark;
            return mark >= 0 && Info[mark].Para != null ? Info[mark].Para : new ParaProps();
        }

        /// <summary>
        /// Deletes [start, end) as Word does: the final paragraph mark stays (deleting an empty last
        /// paragraph deletes the mark before it instead); of a table not wholly
        /// inside the span only the cells' contents go, their "\r\a" ends stay; the mark just before
        /// a table stays unless its whole paragraph goes. Shapes anchored in a paragraph that goes
        /// wholly, and comments on deleted text, go with it. Returns the number of characters deleted.
        /// </summary>
        public int Delete(int start, int end)
        {
            start = Clamp(start);
            // Deleting just the final mark of an empty last paragraph deletes the mark before it.
            if (start == Length - 1 && end >= Length && start > 0 && _chars[start - 1] == '\r' && Info[start - 1].Cell == null)
                start--;
            end = Math.Min(Clamp(end), Length - 1);
            if (end <= start) return 0;
            StoryIndex idx = Index;
            var keep = new bool[end - start];
            var wholeTables = new HashSet<TableData>();
            foreach (var t in idx.TableSpans)
                if (start <= t.Value.Start && t.Value.End <= end) wholeTables.Add(t.Key);
            for (int i = start; i < end; i++)
            {
                CharInfo ci = Info[i];
                if (ci.Cell != null && !wholeTables.Contains(ci.Cell.Table))
                {
                    bool cellEnd = _chars[i] == '\a' || (_chars[i] == '\r' && i + 1 < Length && _chars[i + 1] == '\a');
                    keep[i - start] = cellEnd;
                }
                else if (ci.Cell == null && _chars[i] == '\r' && i + 1 < Length && Info[i + 1].Cell != null
                         && !wholeTables.Contains(Info[i + 1].Cell.Table))
                {
                    keep[i - start] = start > idx.Paras[idx.ParaAt(i)].Start;
                }
            }

            if (Doc != null)
            {
                foreach (ParaSpan p in idx.Paras.Where(p => start <= p.Start && p.End <= end))
                    Doc.State.Shapes.RemoveAll(s => s.Anchor.Story == this && s.Anchor.Start >= p.Start && s.Anchor.Start < p.End);
                if (Type == WdStoryType.wdMainTextStory)
                    Doc.State.Comments.RemoveAll(c => c.Scope.End > c.Scope.Start && c.Scope.Start >= start && c.Scope.End <= end);
            }

            int removed = 0;
            for (int i = end; i > start;)
            {
                if (keep[i - 1 - start]) { i--; continue; }
                int runEnd = i;
                while (i > start && !keep[i - 1 - start]) i--;
                RemoveRaw(i, runEnd);
                removed += runEnd - i;
            }
            EnsureFinalMark();
            return removed;
        }

        /// <summary>Every story ends with a paragraph mark outside any table.</summary>
        public void EnsureFinalMark()
        {
            if (Length > 0 && _chars[Length - 1] == '\r' && Info[Length - 1].Cell == null) return;
            FontProps f = Length > 0 ? Info[Length - 1].Font : FontProps.Default;
            ParaProps p = Length > 0 ? ParaForInsert(Length - 1).Clone() : new ParaProps();
            InsertRaw(Length, "\r", new[] { new CharInfo { Font = f, Para = p } });
        }

        /// <summary>
        /// Replaces [start, end) with text by changing only what differs (the common beginning
        /// and end are kept with their formatting). Returns the length the span now has.
        /// </summary>
        public int ReplaceMinimal(int start, int end, string text)
        {
            string old = Slice(start, end);
            int pre = 0;
            while (pre < old.Length && pre < text.Length && old[pre] == text[pre]) pre++;
            int suf = 0;
            while (suf < old.Length - pre && suf < text.Length - pre && old[old.Length - 1 - suf] == text[text.Length - 1 - suf]) suf++;
            int delStart = start + pre, delEnd = end - suf;
            FontProps f = delEnd > delStart ? Info[delStart].Font : null;
            int before = Length;
            if (delEnd > delStart) Delete(delStart, delEnd);
            int pos = delStart;
            string middle = text.Substring(pre, text.Length - pre - suf);
            Insert(ref pos, middle, f);
            return end - start + (Length - before);
        }
    }

    /// <summary>Paragraphs, cells, tables, sections and fields of a story, found in one pass; kept until the text changes.</summary>
    internal sealed class StoryIndex
    {
        public readonly int Version;
        public readonly List<ParaSpan> Paras = new List<ParaSpan>();
        public readonly Dictionary<ParaProps, int> ParaByMark = new Dictionary<ParaProps, int>();
        public readonly Dictionary<CellData, Span> Cells = new Dictionary<CellData, Span>();
        public readonly List<TableData> Tables = new List<TableData>();
        public readonly Dictionary<TableData, Span> TableSpans = new Dictionary<TableData, Span>();
        public readonly List<KeyValuePair<SectionData, Span>> Sections = new List<KeyValuePair<SectionData, Span>>();
        public readonly List<KeyValuePair<FieldData, Span>> Fields = new List<KeyValuePair<FieldData, Span>>();
        public readonly List<KeyValuePair<InlineShapeData, int>> InlineShapes = new List<KeyValuePair<InlineShapeData, int>>();

        public StoryIndex(Story s)
        {
            Version = s.Version;
            int n = s.Length, paraStart = 0, sectionStart = 0;
            var fieldAt = new Dictionary<FieldData, int>();
            for (int i = 0; i < n; i++)
            {
                char c = s[i];
                CharInfo ci = s.Info[i];
                if (ci.Cell != null)
                {
                    if (Cells.TryGetValue(ci.Cell, out Span cs)) Cells[ci.Cell] = new Span(cs.Start, i + 1);
                    else Cells[ci.Cell] = new Span(i, i + 1);
                    TableData t = ci.Cell.Table;
                    if (TableSpans.TryGetValue(t, out Span ts)) TableSpans[t] = new Span(ts.Start, i + 1);
                    else { TableSpans[t] = new Span(i, i + 1); Tables.Add(t); }
                }
                if (ci.Tag is FieldData f)
                {
                    if (fieldAt.TryGetValue(f, out int k)) Fields[k] = new KeyValuePair<FieldData, Span>(f, new Span(Fields[k].Value.Start, i + 1));
                    else { fieldAt[f] = Fields.Count; Fields.Add(new KeyValuePair<FieldData, Span>(f, new Span(i, i + 1))); }
                }
                else if (ci.Tag is InlineShapeData pic) InlineShapes.Add(new KeyValuePair<InlineShapeData, int>(pic, i));

                if (c == '\a' && Paras.Count > 0 && Paras[Paras.Count - 1].End == i)
                {
                    ParaSpan last = Paras[Paras.Count - 1];
                    last.End = i + 1;
                    Paras[Paras.Count - 1] = last;
                    paraStart = i + 1;
                }
                else if (s.IsMark(i))
                {
                    if (ci.Para != null) ParaByMark[ci.Para] = Paras.Count;
                    Paras.Add(new ParaSpan { Start = paraStart, End = i + 1, Mark = i });
                    paraStart = i + 1;
                }
                if (c == '\f' && ci.Tag is SectionData sd)
                {
                    Sections.Add(new KeyValuePair<SectionData, Span>(sd, new Span(sectionStart, i + 1)));
                    sectionStart = i + 1;
                }
            }
            if (paraStart < n) Paras.Add(new ParaSpan { Start = paraStart, End = n, Mark = -1 });
            if (s.Type == WdStoryType.wdMainTextStory && s.Doc != null)
                Sections.Add(new KeyValuePair<SectionData, Span>(s.Doc.State.LastSection, new Span(sectionStart, n)));
        }

        /// <summary>The index of the paragraph holding pos; the last paragraph for the story's end.</summary>
        public int ParaAt(int pos)
        {
            if (Paras.Count == 0) return -1;
            int lo = 0, hi = Paras.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Paras[mid].Start <= pos) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        /// <summary>Indexes of the paragraphs overlapping [start, end); a collapsed span gives the one holding it.</summary>
        public IEnumerable<int> ParasIn(int start, int end)
        {
            int first = ParaAt(start);
            if (first < 0) yield break;
            yield return first;
            for (int p = first + 1; p < Paras.Count && Paras[p].Start < end; p++) yield return p;
        }

        public int SectionAt(int pos)
        {
            for (int i = 0; i < Sections.Count; i++)
                if (pos < Sections[i].Value.End) return i;
            return Sections.Count - 1;
        }

        public CellData CellAt(Story s, int pos) => pos < s.Length ? s.Info[pos].Cell : null;
    }
}
