/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Word's text collections: Paragraphs (1-based; the document's include the paragraphs in table
 * cells), Characters, Words, StoryRanges, Fields, InlineShapes, Comments (with Replies),
 * Variables, ListParagraphs, and the always-empty OMaths and ContentControls. Collections are
 * live: each call looks at the text as it is now.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    internal sealed class WordParagraphs : Paragraphs
    {
        private readonly Story _s;
        private readonly WordRange _scope;

        /// <param name="scope">The range whose paragraphs these are; null for the whole story.</param>
        public WordParagraphs(Story story, WordRange scope) { _s = story; _scope = scope; }

        private int From => _scope?.start ?? 0;
        private int To => _scope?.end ?? _s.Length;
        private List<int> Indexes() => _scope == null ? Enumerable.Range(0, _s.Index.Paras.Count).ToList() : _s.Index.ParasIn(From, To).ToList();

        public int Count => Indexes().Count;
        public Paragraph Last => Indexes().Select(p => new WordParagraph(_s, p)).LastOrDefault();

        public Paragraph this[int Index]
        {
            get
            {
                List<int> list = Indexes();
                if (Index < 1 || Index > list.Count) throw Errors.BadIndex();
                return new WordParagraph(_s, list[Index - 1]);
            }
        }

        /// <summary>Walks on from the current paragraph each time, so paragraphs inserted meanwhile are met.</summary>
        public IEnumerator GetEnumerator()
        {
            WordParagraph current = null;
            while (true)
            {
                StoryIndex idx = _s.Index;
                int p;
                if (current == null) p = idx.ParaAt(From);
                else
                {
                    int end = current.Span().End;
                    if (end >= _s.Length || end >= To) yield break;
                    p = idx.ParaAt(end);
                }
                if (p < 0) yield break;
                current = new WordParagraph(_s, p);
                yield return current;
            }
        }
    }

    /// <summary>A paragraph, known by its mark; if the mark goes, by where the paragraph started.</summary>
    internal sealed class WordParagraph : Paragraph
    {
        private readonly Story _s;
        private readonly ParaProps _mark;
        private readonly WordRange _at;

        public WordParagraph(Story story, int index)
        {
            _s = story;
            ParaSpan span = story.Index.Paras[index];
            _mark = span.Mark >= 0 ? story.Info[span.Mark].Para : null;
            _at = new WordRange(story, span.Start, span.Start);
        }

        internal ParaSpan Span()
        {
            StoryIndex idx = _s.Index;
            if (_mark != null && idx.ParaByMark.TryGetValue(_mark, out int p)) return idx.Paras[p];
            return idx.Paras[idx.ParaAt(_at.start)];
        }

        private List<ParaProps> Mark()
        {
            ParaSpan span = Span();
            return span.Mark >= 0 ? new List<ParaProps> { _s.Info[span.Mark].Para } : new List<ParaProps>();
        }

        public Range Range
        {
            get
            {
                ParaSpan span = Span();
                return new WordRange(_s, span.Start, span.End);
            }
        }

        public ParagraphFormat Format
        {
            get => new WordParagraphFormat(Mark);
            set => WordParagraphFormat.CopyInto(value, Format);
        }

        public Borders Borders
        {
            get => new WordBorders(() => Mark().Select(p => new BorderTarget(p.Borders)), WordBorders.FourSides, null);
            // Assigning Borders does nothing in this stub, whereas in Word setting a paragraph's
            // Borders applies the given borders to that paragraph.
            set { }
        }

        public Paragraph Next(ref object Count)
        {
            int n = Arg.Int(Count, 1);
            StoryIndex idx = _s.Index;
            int p = idx.ParaAt(Span().Start) + n;
            return p >= 0 && p < idx.Paras.Count ? new WordParagraph(_s, p) : null;
        }
    }

    internal sealed class WordCharacters : Characters
    {
        private readonly WordRange _r;
        public WordCharacters(WordRange r) { _r = r; }
        public int Count => _r.end - _r.start;

        public Range this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count) throw Errors.BadIndex();
                return new WordRange(_r.Story, _r.start + Index - 1, _r.start + Index);
            }
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = _r.start; i < _r.end; i++) yield return new WordRange(_r.Story, i, i + 1);
        }
    }

    /// <summary>
    /// Word's words: a run of letters and digits with the spaces after it; each other character
    /// (punctuation, a mark, a tab) is a word of its own, with its spaces.
    /// </summary>
    internal sealed class WordWords : Words
    {
        private readonly WordRange _r;
        public WordWords(WordRange r) { _r = r; }

        internal static List<Span> Spans(Story s, int start, int end)
        {
            var list = new List<Span>();
            int i = start;
            while (i < end)
            {
                int j = i;
                if (char.IsLetterOrDigit(s[j])) while (j < end && (char.IsLetterOrDigit(s[j]) || s[j] == '\'')) j++;
                else j++;
                while (j < end && (s[j] == ' ' || s[j] == '\u00A0')) j++;
                list.Add(new Span(i, j));
                i = j;
            }
            return list;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (Span w in Spans(_r.Story, _r.start, _r.end)) yield return new WordRange(_r.Story, w.Start, w.End);
        }
    }

    /// <summary>The main story, then the first header or footer story of each kind; NextStoryRange goes on from there.</summary>
    internal sealed class WordStoryRanges : StoryRanges
    {
        private static readonly WdStoryType[] Kinds =
        {
            WdStoryType.wdTextFrameStory, WdStoryType.wdEvenPagesHeaderStory, WdStoryType.wdPrimaryHeaderStory,
            WdStoryType.wdEvenPagesFooterStory, WdStoryType.wdPrimaryFooterStory, WdStoryType.wdFirstPageHeaderStory,
            WdStoryType.wdFirstPageFooterStory,
        };

        private readonly WordDocument _d;
        public WordStoryRanges(WordDocument d) { _d = d; }

        public IEnumerator GetEnumerator()
        {
            yield return _d.State.Main.All();
            foreach (WdStoryType kind in Kinds)
            {
                Story first = _d.AllStories().FirstOrDefault(s => s.Type == kind);
                if (first != null) yield return first.All();
            }
        }
    }

    internal sealed class WordFields : Fields
    {
        private readonly Story _s;
        private readonly WordRange _scope;
        public WordFields(Story story, WordRange scope) { _s = story; _scope = scope; }

        private List<FieldData> List() => _s.Index.Fields
            .Where(f => _scope == null || f.Value.Overlaps(_scope.start, _scope.end)).Select(f => f.Key).ToList();

        public int Count => List().Count;
        public IEnumerator GetEnumerator() => List().Select(f => (object)new WordField(_s, f)).ToList().GetEnumerator();

        public int Update()
        {
            foreach (FieldData f in List()) new WordField(_s, f).Update();
            // This stub always returns 0. Word returns 0 only when every field updated without
            // error, and otherwise the index of the first field that had an error.
            return 0;
        }

        /// <summary>The field replaces the range; its result is worked out at once (PAGE, NUMPAGES).</summary>
        public Field Add(Range Range, ref object Type, ref object Text, ref object PreserveFormatting)
        {
            var r = (WordRange)Range;
            string code = Arg.Str(Text, "").Trim();
            var type = (WdFieldType)Arg.Int(Type, (int)WdFieldType.wdFieldEmpty);
            if (type == WdFieldType.wdFieldEmpty && code.Length > 0)
            {
                string keyword = code.Split(' ')[0].ToUpperInvariant();
                if (keyword == "PAGE") type = WdFieldType.wdFieldPage;
                else if (keyword == "NUMPAGES") type = WdFieldType.wdFieldNumPages;
            }
            string name = type == WdFieldType.wdFieldPage ? "PAGE" : type == WdFieldType.wdFieldNumPages ? "NUMPAGES" : "";
            var field = new FieldData { Type = type, Code = code.StartsWith(name, StringComparison.OrdinalIgnoreCase) ? code : (name + " " + code).Trim() };
            Story s = r.Story;
            s.Delete(r.start, r.end);
            int pos = r.start;
            string result = WordLayout.FieldResult(s, pos, field);
            s.Insert(ref pos, result.Length > 0 ? result : field.Code, null, field);
            return new WordField(s, field);
        }
    }

    internal sealed class WordField : Field
    {
        private readonly Story _s;
        private readonly FieldData _f;
        public WordField(Story story, FieldData field) { _s = story; _f = field; }

        private Span Span()
        {
            foreach (var f in _s.Index.Fields) if (f.Key == _f) return f.Value;
            throw Errors.Word("The object has been deleted.");
        }

        public WdFieldType Type => _f.Type;

        public Range Result
        {
            get { Span sp = Span(); return new WordRange(_s, sp.Start, sp.End); }
            // Setting Result is ignored in this stub, whereas Word's Field.Result can be assigned
            // and then changes the field's result text.
            set { }
        }

        public bool Update()
        {
            Span sp = Span();
            string result = WordLayout.FieldResult(_s, sp.Start, _f);
            if (result.Length == 0 || result == _s.Slice(sp.Start, sp.End)) return true;
            FontProps font = _s.Info[sp.Start].Font;
            _s.Delete(sp.Start, sp.End);
            int pos = sp.Start;
            _s.Insert(ref pos, result, font, _f);
            // This stub gives true whatever happened, even when no result could be worked out and
            // the text was left unchanged. Word's Field.Update gives False when the field could
            // not be updated.
            return true;
        }

        public void Delete()
        {
            Span sp = Span();
            _s.Delete(sp.Start, sp.End);
        }
    }

    internal sealed class WordInlineShapes : InlineShapes
    {
        private readonly WordRange _r;
        public WordInlineShapes(WordRange r) { _r = r; }

        private List<KeyValuePair<InlineShapeData, int>> List() =>
            _r.Story.Index.InlineShapes.Where(p => p.Value >= _r.start && p.Value < _r.end).ToList();

        public int Count => List().Count;

        public InlineShape this[int Index]
        {
            get
            {
                var list = List();
                if (Index < 1 || Index > list.Count) throw Errors.BadIndex();
                return new WordInlineShape(_r.Story, list[Index - 1].Key);
            }
        }

        public IEnumerator GetEnumerator() => List().Select(p => (object)new WordInlineShape(_r.Story, p.Key)).ToList().GetEnumerator();
    }

    internal sealed class WordInlineShape : InlineShape
    {
        private readonly Story _s;
        private readonly InlineShapeData _data;
        public WordInlineShape(Story s, InlineShapeData data) { _s = s; _data = data; }

        private int Pos()
        {
            foreach (var p in _s.Index.InlineShapes) if (p.Key == _data) return p.Value;
            throw Errors.Word("The object has been deleted.");
        }

        public Range Range { get { int p = Pos(); return new WordRange(_s, p, p + 1); } }
        public WdInlineShapeType Type => _data.Type;
        public void Delete() { int p = Pos(); _s.Delete(p, p + 1); }
    }

    /// <summary>The document's comments (replies included, after their comment) or one comment's replies.</summary>
    internal sealed class WordComments : Comments
    {
        private readonly WordDocument _d;
        private readonly CommentData _parent;
        public WordComments(WordDocument d, CommentData parent) { _d = d; _parent = parent; }

        private List<CommentData> List() => _parent != null
            ? _parent.Replies.ToList()
            : _d.State.Comments.OrderBy(c => c.Scope.start).SelectMany(c => new[] { c }.Concat(c.Replies)).ToList();

        public int Count => List().Count;
        public IEnumerator GetEnumerator() => List().Select(c => (object)new WordComment(_d, c)).ToList().GetEnumerator();

        public Comment this[int Index]
        {
            get
            {
                var list = List();
                if (Index < 1 || Index > list.Count) throw Errors.BadIndex();
                return new WordComment(_d, list[Index - 1]);
            }
        }

        /// <summary>On the document: a comment on the range (main text only). On Replies: a reply to that comment.</summary>
        public Comment Add(Range Range, ref object Text)
        {
            var r = (WordRange)Range;
            if (_parent == null && r.Story != _d.State.Main) throw Errors.Word("This command is not available: comments go on the main text.");
            var data = new CommentData { Parent = _parent };
            data.Scope = _parent != null ? _parent.Scope.Dup() : r.Dup();
            data.Text = new Story(_d, WdStoryType.wdCommentsStory) { Owner = data };
            data.Text.EnsureFinalMark();
            int pos = 0;
            data.Text.Insert(ref pos, Arg.Str(Text, ""));
            if (_parent != null) _parent.Replies.Add(data);
            else _d.State.Comments.Add(data);
            return new WordComment(_d, data);
        }
    }

    /// <summary>Public, with a public Replies, because the engine reads Replies by name (late-bound).</summary>
    public sealed class WordComment : Comment
    {
        private readonly WordDocument _d;
        internal readonly CommentData Data;
        internal WordComment(WordDocument d, CommentData data) { _d = d; Data = data; }

        /// <summary>The comment's own text, without its final paragraph mark.</summary>
        public Range Range => new WordRange(Data.Text, 0, Data.Text.Length - 1);
        public Range Scope => Data.Scope.Dup();
        public Comments Replies => new WordComments(_d, Data);

        public void Delete()
        {
            if (Data.Parent != null) Data.Parent.Replies.Remove(Data);
            else _d.State.Comments.Remove(Data);
        }
    }

    internal sealed class WordVariables : Variables
    {
        private readonly WordDocument _d;
        public WordVariables(WordDocument d) { _d = d; }

        public IEnumerator GetEnumerator() => _d.State.Variables.Select(v => (object)new WordVariable(v.Key, v.Value)).ToList().GetEnumerator();

        public Variable Add(string Name, ref object Value)
        {
            if (_d.State.Variables.Any(v => string.Equals(v.Key, Name, StringComparison.OrdinalIgnoreCase)))
                throw Errors.Word("This object already exists: a document variable named \"" + Name + "\".");
            string value = Arg.Str(Value, "");
            _d.State.Variables.Add(new KeyValuePair<string, string>(Name, value));
            return new WordVariable(Name, value);
        }
    }

    internal sealed class WordVariable : Variable
    {
        public readonly string Name, Value;
        public WordVariable(string name, string value) { Name = name; Value = value; }
    }

    internal sealed class WordListParagraphs : ListParagraphs
    {
        private readonly WordDocument _d;
        public WordListParagraphs(WordDocument d) { _d = d; }

        public IEnumerator GetEnumerator()
        {
            Story main = _d.State.Main;
            StoryIndex idx = main.Index;
            return Enumerable.Range(0, idx.Paras.Count)
                .Where(p => idx.Paras[p].Mark >= 0 && !string.IsNullOrEmpty(main.Info[idx.Paras[p].Mark].Para?.ListString))
                .Select(p => (object)new WordParagraph(main, p)).ToList().GetEnumerator();
        }
    }

    /// <summary>Equations and content controls: the stand-in has none (no way to make one is declared).</summary>
    internal sealed class WordNone : OMaths, ContentControls
    {
        public int Count => 0;
        public IEnumerator GetEnumerator() { yield break; }
    }
}
