/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * Word's Find and Replacement on literal text (no wildcards): MatchCase, MatchWholeWord, Forward,
 * Wrap, Replace none/one/all, Word's codes (^p ^t ^l ^m ^- ^s ^~ ^? ^# ^$ ^^ ^& and ^nnn), and the
 * Font filter with Format = true, where an empty Text finds each run of text in that font.
 * A non-collapsed range is searched (and replaced in) on its own; with Wrap = Continue a find
 * goes on past it through the rest of the story, and a replace-all covers the whole story. A collapsed range searches from its point to
 * the story's end (with Continue, then from the start). A find that succeeds moves the range
 * onto the match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    internal sealed class WordFind : Find
    {
        private readonly WordRange _r;
        private readonly FindFont _font = new FindFont();
        private readonly WordReplacement _replacement = new WordReplacement();

        public WordFind(WordRange range) { _r = range; }

        public bool Forward { get; set; } = true;
        public bool MatchCase { get; set; }
        public bool MatchWildcards { get; set; }
        public bool MatchWholeWord { get; set; }
        public string Text { get; set; } = "";
        public WdFindWrap Wrap { get; set; } = WdFindWrap.wdFindStop;
        public bool Format { get; set; }
        public Replacement Replacement => _replacement;

        public Font Font
        {
            get => _font;
            set
            {
                _font.Clear();
                if (value == null) return;
                // Only Name, Bold, Italic and Size are copied into the find font; Word's Find.Font
                // also filters on other properties such as underline and colour, which this stub
                // drops.
                if (!string.IsNullOrEmpty(value.Name)) _font.name = value.Name;
                if (value.Bold != Mixed.Value) _font.bold = value.Bold;
                if (value.Italic != Mixed.Value) _font.italic = value.Italic;
                if (value.Size != Mixed.Value) _font.size = value.Size;
            }
        }

        public void ClearFormatting() => _font.Clear();

        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards,
            ref object MatchSoundsLike, ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format,
            ref object ReplaceWith, ref object Replace, ref object MatchKashida, ref object MatchDiacritics,
            ref object MatchAlefHamza, ref object MatchControl)
        {
            // Arguments that are given become the Find's settings, as in Word.
            if (Arg.Given(FindText)) Text = Arg.Str(FindText, "");
            // Execute ignores MatchSoundsLike, MatchAllWordForms, MatchKashida, MatchDiacritics,
            // MatchAlefHamza and MatchControl, which Word applies when they are given.
            if (Arg.Given(MatchCase)) this.MatchCase = Arg.Bool(MatchCase, false);
            if (Arg.Given(MatchWholeWord)) this.MatchWholeWord = Arg.Bool(MatchWholeWord, false);
            if (Arg.Given(MatchWildcards)) this.MatchWildcards = Arg.Bool(MatchWildcards, false);
            if (Arg.Given(Forward)) this.Forward = Arg.Bool(Forward, true);
            if (Arg.Given(Wrap)) this.Wrap = (WdFindWrap)Arg.Int(Wrap, 0);
            if (Arg.Given(Format)) this.Format = Arg.Bool(Format, false);
            if (Arg.Given(ReplaceWith)) _replacement.Text = Arg.Str(ReplaceWith, "");
            var replace = (WdReplace)Arg.Int(Replace, (int)WdReplace.wdReplaceNone);
            // Word runs a wildcard search when MatchWildcards is true; this stub throws instead.
            if (this.MatchWildcards) throw new NotSupportedException("The stand-in Word finds literal text only (MatchWildcards).");

            Pattern pattern = Pattern.Parse(Text ?? "");
            bool byFont = this.Format && !_font.IsEmpty;
            if (pattern.Count == 0 && !byFont) return false;
            Story story = _r.Story;
            int s = _r.start, e = _r.end;
            bool collapsed = s == e;
            bool wrap = this.Wrap == WdFindWrap.wdFindContinue;

            if (replace == WdReplace.wdReplaceAll)
            {
                int from = wrap ? 0 : s;
                int to = collapsed || wrap ? story.Length : e;
                int count = 0;
                while (from <= to && Search(story, pattern, byFont, from, to, true, out int a, out int b))
                {
                    int length = story.ReplaceMinimal(a, b, ReplacementFor(story.Slice(a, b)));
                    to += length - (b - a);
                    from = a + Math.Max(length, b == a ? 1 : 0);
                    count++;
                }
                return count > 0;
            }

            var spans = new List<Span> { new Span(s, collapsed ? (this.Forward ? story.Length : s) : e) };
            if (collapsed && !this.Forward) spans[0] = new Span(0, s);
            if (wrap)
            {
                if (collapsed) spans.Add(this.Forward ? new Span(0, s) : new Span(s, story.Length));
                else if (this.Forward) { spans.Add(new Span(e, story.Length)); spans.Add(new Span(0, s)); }
                else { spans.Add(new Span(0, s)); spans.Add(new Span(e, story.Length)); }
            }
            foreach (Span span in spans)
            {
                if (!Search(story, pattern, byFont, span.Start, span.End, this.Forward, out int a, out int b)) continue;
                if (replace == WdReplace.wdReplaceOne)
                {
                    int length = story.ReplaceMinimal(a, b, ReplacementFor(story.Slice(a, b)));
                    _r.SetRange(a, a + length);
                }
                else _r.SetRange(a, b);
                return true;
            }
            return false;
        }

        private string ReplacementFor(string found) => Pattern.Replacement(_replacement.Text ?? "", found);

        /// <summary>The first (or, backwards, the last) match inside [from, to).</summary>
        private bool Search(Story story, Pattern pattern, bool byFont, int from, int to, bool forward, out int a, out int b)
        {
            a = b = -1;
            to = Math.Min(to, story.Length);
            if (pattern.Count == 0)
            {
                // Format alone: a whole run of characters in the wanted font.
                if (forward)
                {
                    for (int i = from; i < to; i++)
                        if (_font.Matches(story.Info[i].Font))
                        {
                            int j = i;
                            while (j < to && _font.Matches(story.Info[j].Font)) j++;
                            a = i; b = j;
                            return true;
                        }
                }
                else
                {
                    for (int j = to; j > from; j--)
                        if (_font.Matches(story.Info[j - 1].Font))
                        {
                            int i = j;
                            while (i > from && _font.Matches(story.Info[i - 1].Font)) i--;
                            a = i; b = j;
                            return true;
                        }
                }
                return false;
            }
            int last = to - pattern.Count;
            if (forward)
            {
                for (int i = from; i <= last; i++)
                    if (MatchAt(story, pattern, byFont, i)) { a = i; b = i + pattern.Count; return true; }
            }
            else
            {
                for (int i = last; i >= from; i--)
                    if (MatchAt(story, pattern, byFont, i)) { a = i; b = i + pattern.Count; return true; }
            }
            return false;
        }

        private bool MatchAt(Story story, Pattern pattern, bool byFont, int i)
        {
            for (int k = 0; k < pattern.Count; k++)
            {
                if (!pattern.Matches(k, story, i + k, MatchCase)) return false;
                if (byFont && !_font.Matches(story.Info[i + k].Font)) return false;
            }
            if (MatchWholeWord)
            {
                int end = i + pattern.Count;
                if (i > 0 && char.IsLetterOrDigit(story[i - 1])) return false;
                if (end < story.Length && char.IsLetterOrDigit(story[end])) return false;
            }
            return true;
        }
    }

    internal sealed class WordReplacement : Replacement
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// Empty body: Word's Replacement.ClearFormatting removes formatting set for the
        /// replacement text, but this stub keeps no replacement formatting, so a replace only
        /// changes the text.
        /// </summary>
        public void ClearFormatting() { }
    }

    /// <summary>Find text with Word's ^ codes, one element per character matched.</summary>
    internal sealed class Pattern
    {
        private enum Kind { Exact, OptionalHyphen, Any, Digit, Letter, ParagraphMark }
        private readonly List<KeyValuePair<Kind, char>> _items = new List<KeyValuePair<Kind, char>>();

        public int Count => _items.Count;

        public static Pattern Parse(string text)
        {
            var p = new Pattern();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\r') { p.Add(Kind.ParagraphMark, c); continue; }
                if (c != '^' || i + 1 >= text.Length) { p.Add(Kind.Exact, c); continue; }
                char code = text[++i];
                switch (code)
                {
                    case 'p': p.Add(Kind.ParagraphMark, '\r'); break;
                    case 't': p.Add(Kind.Exact, '\t'); break;
                    case 'l': p.Add(Kind.Exact, '\v'); break;
                    case 'm': p.Add(Kind.Exact, '\f'); break;
                    case 's': p.Add(Kind.Exact, '\u00A0'); break;
                    case '~': p.Add(Kind.Exact, '\u001E'); break;
                    case '-': p.Add(Kind.OptionalHyphen, '\u001F'); break;
                    case '?': p.Add(Kind.Any, '?'); break;
                    case '#': p.Add(Kind.Digit, '#'); break;
                    case '$': p.Add(Kind.Letter, '$'); break;
                    case '^': p.Add(Kind.Exact, '^'); break;
                    default:
                        if (char.IsDigit(code))
                        {
                            int j = i;
                            while (j < text.Length && j < i + 3 && char.IsDigit(text[j])) j++;
                            char ch = (char)int.Parse(text.Substring(i, j - i), Inv.C);
                            i = j - 1;
                            p.Add(ch == '\r' ? Kind.ParagraphMark : Kind.Exact, ch);
                        }
                        else { p.Add(Kind.Exact, '^'); p.Add(Kind.Exact, code); }
                        break;
                }
            }
            return p;
        }

        private void Add(Kind kind, char c) => _items.Add(new KeyValuePair<Kind, char>(kind, c));

        public bool Matches(int k, Story story, int pos, bool matchCase)
        {
            char c = story[pos];
            KeyValuePair<Kind, char> item = _items[k];
            switch (item.Key)
            {
                // ^p finds paragraph marks, not the end of a table cell.
                case Kind.ParagraphMark: return c == '\r' && !(pos + 1 < story.Length && story[pos + 1] == '\a');
                case Kind.OptionalHyphen: return c == '\u001F' || c == '\u00AD';
                case Kind.Any: return c != '\r' && c != '\a';
                case Kind.Digit: return char.IsDigit(c);
                case Kind.Letter: return char.IsLetter(c);
                default: return matchCase ? c == item.Value : char.ToUpperInvariant(c) == char.ToUpperInvariant(item.Value);
            }
        }

        /// <summary>The text that replaces a match: ^p ^t ^l ^m ^s ^~ ^- ^^ ^nnn, and ^&amp; for the match itself.</summary>
        public static string Replacement(string text, string found)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '^' || i + 1 >= text.Length) { sb.Append(c); continue; }
                char code = text[++i];
                switch (code)
                {
                    case 'p': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'l': sb.Append('\v'); break;
                    case 'm': sb.Append('\f'); break;
                    case 's': sb.Append('\u00A0'); break;
                    case '~': sb.Append('\u001E'); break;
                    case '-': sb.Append('\u001F'); break;
                    case '&': sb.Append(found); break;
                    case '^': sb.Append('^'); break;
                    default:
                        if (char.IsDigit(code))
                        {
                            int j = i;
                            while (j < text.Length && j < i + 3 && char.IsDigit(text[j])) j++;
                            sb.Append((char)int.Parse(text.Substring(i, j - i), Inv.C));
                            i = j - 1;
                        }
                        else sb.Append('^').Append(code);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
