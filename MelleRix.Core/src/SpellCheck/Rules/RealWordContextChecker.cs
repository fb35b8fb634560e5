using System;
using System.Collections.Generic;
using MelleRix.Core.SpellCheck.Engine;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.Core.SpellCheck.Processing;

namespace MelleRix.Core.SpellCheck.Rules
{
    /// <summary>
    /// CONTEXT_REAL_WORD: a token that is a real word of the lexicon — so the spell
    /// rules let it through — can still be the wrong word in context.
    ///
    /// Two adjacent words that form no known pair (collocation, compound, bigram in
    /// any spelling variant) are looked up by their diacritic-folded form among the
    /// known target pairs. Each target is scored over a window of neighbouring words
    /// and compared with the score of the pair as typed. The best target whose gain
    /// clears the bar is reported; the bar is higher when both words change or when a
    /// function word is replaced.
    ///
    /// The replacement's letter case follows the original token's CASE PATTERN (all-caps,
    /// Title case, lowercase).
    ///
    /// Implementation notes:
    ///   - Text that is mostly unaccented (foreign sentences, code) is skipped wholesale.
    ///   - Runs are checked in two passes; a word changed in one pass is never changed
    ///     again, and the changed form is what the next pass sees.
    /// </summary>
    public class RealWordContextChecker
    {
        public const string RuleIdValue = "CONTEXT_REAL_WORD";

        /// <summary>A swap must save at least this many points.</summary>
        private const double MinGain = 2.5;

        /// <summary>Bar for changing both words or replacing a function word.</summary>
        private const double StrongGain = 4.0;

        /// <summary>Cap of the log10 bigram bonus.</summary>
        private const double BigramLogCap = 2.5;

        /// <summary>
        /// A corpus bigram becomes a target pair only from this count upwards.
        /// </summary>
        private const int MinTargetBigram = 1000;

        /// <summary>
        /// Both words of a pair are replaced only when each of them is rarer than this.
        /// </summary>
        private const int RareSyllableFrequency = 300;

        /// <summary>
        /// The pair is judged in a window of up to this many words on either side.
        /// </summary>
        private const int WindowWords = 2;

        /// <summary>
        /// A change made in one pass can reveal a further error in the next one.
        /// </summary>
        private const int Passes = 2;

        // Tone-marked forms of a final y and i, index for index.
        private const string FinalY = "yỳýỷỹỵ";
        private const string FinalI = "iìíỉĩị";

        // A final y/i preceded by one of these is a diphthong ending,
        // whose two spellings do not alternate.
        private const string VowelLetters = "aăâeêioôơuưy";

        /// <summary>
        /// Function words. A pair containing one scores only through a listed compound,
        /// a share of its bigram bonus and the function-word evidence of the line.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> FunctionWords =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            {
                "có", "là", "và", "của", "các", "cho", "được", "để", "thì", "mà", "đã",
                "sẽ", "đang", "bị", "với", "về", "từ", "trong", "ngoài", "trên", "dưới",
                "theo", "khi", "nếu", "như", "này", "đó", "những", "một", "không",
                "cũng", "còn", "rất", "đến", "tại", "vào", "ra", "lên", "xuống",
                "người", "họ", "chúng", "ta", "tôi", "bạn", "nó"
            };

        /// <summary>
        /// The alternative spelling of a final y and an i (lý↔li, my↔mi, ky↔ki),
        /// or null. The letter before the y/i must be a Latin lowercase consonant;
        /// otherwise the ending does not alternate.
        /// </summary>
        private static string SwapFinalIY(string w)
        {
            if (string.IsNullOrEmpty(w) || w.Length < 2) return null;

            char last = w[w.Length - 1];
            char onset = w[w.Length - 2];
            // The letter before the final y/i must be a lowercase ASCII consonant. "ly" gives
            // "li". In "quy" the 'u' is a vowel, so the result is null. An accented letter before
            // the ending is outside a..z and also gives null.
            if (onset < 'a' || onset > 'z' || VowelLetters.IndexOf(onset) >= 0) return null;

            int i = FinalY.IndexOf(last);
            // FinalY and FinalI line up by tone, so 'ý' at index 2 maps to 'í'. "lý" therefore
            // becomes "lí".
            if (i >= 0) return w.Substring(0, w.Length - 1) + FinalI[i];

            i = FinalI.IndexOf(last);
            if (i >= 0) return w.Substring(0, w.Length - 1) + FinalY[i];

            return null;
        }

        /// <summary>Is y one of the spellings of x (tone placement, final y/i)?</summary>
        private static bool SameSpelling(string x, string y)
        {
            foreach (var a in Spellings(x))
                if (string.Equals(a, y, StringComparison.Ordinal))
                    return true;
            return false;
        }

        private readonly SpellDictionaryManager _dictManager;
        private volatile bool _built;
        private HashSet<string> _compoundPairs;
        private HashSet<string> _compoundSubPairs;
        private HashSet<string> _compoundTriples;
        private HashSet<string> _collocationTriples;

        // folded pair -> target pairs "a b" with that folded form, built
        // once (_buildLock; _built is written last).
        private Dictionary<string, List<string>> _targetsByFoldedPair;
        private readonly object _buildLock = new object();

        private sealed class Finding
        {
            public int First;
            public int Second;
            public string NewFirst;
            public string NewSecond;
            public bool ChangeFirst;
            public bool ChangeSecond;
            public double Gain;
            public string ContextPair;
        }

        public RealWordContextChecker(SpellDictionaryManager dictManager)
        {
            _dictManager = dictManager;
        }

        /// <param name="tokens">Core tokens of the normalized text.</param>
        /// <param name="normText">Normalized text (the tokens' Start/End refer to it).</param>
        /// <param name="skipTokenIndices">Tokens already flagged by earlier rules.</param>
        public List<SpellCheckIssue> Check(
            List<TextToken> tokens,
            string normText,
            ICollection<int> skipTokenIndices)
        {
            var issues = new List<SpellCheckIssue>();
            // Fewer than two tokens cannot form a pair, and without dictionaries nothing can be
            // scored. Both cases return an empty list.
            if (tokens == null || tokens.Count < 2 || _dictManager == null)
                return issues;

            EnsureBuilt();
            // An empty target index means no pair could ever be reported, so the pass is skipped.
            if (_targetsByFoldedPair == null || _targetsByFoldedPair.Count == 0)
                return issues;

            // Lowercase NFC forms of the word tokens, computed once.
            // Gate: text where fewer than 30% of the words carry a non-ASCII letter
            // is not Vietnamese prose and is left alone.
            var norms = new Dictionary<int, string>();
            int nCount = 0, nAccented = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Type != TokenType.Word) continue;
                norms[i] = VietnameseUnicodeNormalizer.NormalizeNfc(tokens[i].Text).ToLowerInvariant();
                nCount++;
                if (HasNonAsciiLetter(tokens[i].Text)) nAccented++;
            }
            // The gate applies only from four words upwards, so a short phrase is always checked.
            // Example: 10 words with 2 accented gives 2 < 3.0, so the whole text is skipped.
            if (nCount >= 4 && nAccented < 0.3 * nCount)
                return issues;

            var changed = new HashSet<int>();
            var applied = new List<Finding>();
            for (int pass = 0; pass < Passes; pass++)
            {
                var found = FindPass(tokens, norms, changed, skipTokenIndices);
                if (found.Count == 0) break;
                bool any = false;
                foreach (var f in found)
                {
                    // Adjacent pairs overlap. Pairs (i, i+1) and (i+1, i+2) can both want to
                    // change word i+1, and only the first one applied in this pass keeps it. A
                    // finding that changes only its other word is still applied.
                    if ((f.ChangeFirst && changed.Contains(f.First)) ||
                        (f.ChangeSecond && changed.Contains(f.Second)))
                        continue;
                    // Writing the corrected form into norms is what lets the next pass score its
                    // windows against the fixed text rather than the typed one.
                    if (f.ChangeFirst) { norms[f.First] = f.NewFirst; changed.Add(f.First); }
                    if (f.ChangeSecond) { norms[f.Second] = f.NewSecond; changed.Add(f.Second); }
                    applied.Add(f);
                    any = true;
                }
                // Stop early when a pass applied nothing, because a further pass would see the
                // same norms and find the same things.
                if (!any) break;
            }

            // Issues are created only after all passes, in the order the findings were applied.
            // Each issue uses the token's original text and span, not the corrected norms.
            foreach (var f in applied)
                issues.Add(CreateIssue(tokens, normText, f));

            return issues;
        }

        private List<Finding> FindPass(
            List<TextToken> tokens,
            Dictionary<int, string> norms,
            HashSet<int> changed,
            ICollection<int> skipTokenIndices)
        {
            var findings = new List<Finding>();

            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].Type != TokenType.Word || changed.Contains(i)) continue;
                if (skipTokenIndices != null && skipTokenIndices.Contains(i)) continue;

                int nextIndex = GetNextWordIndex(tokens, i);
                if (nextIndex == -1) continue;
                if (skipTokenIndices != null && skipTokenIndices.Contains(nextIndex)) continue;

                var typedFirst = norms[i];
                var typedSecond = norms[nextIndex];

                // The pair must be two real syllables that form no known pair,
                // was not accepted by the user, and has target pairs of the same
                // folded form.
                if (!_dictManager.IsCoreSyllable(typedFirst) || !_dictManager.IsCoreSyllable(typedSecond)) continue;
                if (IsKnownPair(typedFirst, typedSecond)) continue;
                // The user's acceptance is keyed on the lowercase NFC pair "a b".
                if (_dictManager.IsUserAccepted(typedFirst + " " + typedSecond)) continue;

                List<string> targets;
                if (!_targetsByFoldedPair.TryGetValue(FoldPair(typedFirst, typedSecond), out targets)) continue;

                var backNeighbours = CollectNeighbours(tokens, i, -1);
                var fwdNeighbours = CollectNeighbours(tokens, nextIndex, +1);

                // The typed window is scored once per pair and reused as the baseline for every
                // target.
                var windowTyped = BuildWindow(norms, backNeighbours, typedFirst, typedSecond, fwdNeighbours);
                double typedScore = ScoreSegmentation(windowTyped);

                Finding best = null;
                foreach (var target in targets)
                {
                    // Every target was built as a + " " + b, so it always holds exactly one space.
                    int sp = target.IndexOf(' ');
                    string pieceA = target.Substring(0, sp);
                    string pieceB = target.Substring(sp + 1);

                    // A piece that is only another spelling of the typed word
                    // keeps the typed form.
                    if (SameSpelling(pieceA, typedFirst)) pieceA = typedFirst;
                    if (SameSpelling(pieceB, typedSecond)) pieceB = typedSecond;

                    bool changeA = !string.Equals(pieceA, typedFirst, StringComparison.Ordinal);
                    bool changeB = !string.Equals(pieceB, typedSecond, StringComparison.Ordinal);
                    if (!changeA && !changeB) continue;
                    if (changeA && changed.Contains(i)) continue;

                    // A capitalized proper name is never replaced.
                    if (changeA && char.IsUpper(tokens[i].Text[0]) && _dictManager.IsProperName(typedFirst)) continue;
                    if (changeB && char.IsUpper(tokens[nextIndex].Text[0]) && _dictManager.IsProperName(typedSecond)) continue;

                    // Both words of a pair are replaced only when both are rare.
                    if (changeA && changeB
                        && (_dictManager.GetWordFrequency(typedFirst) >= RareSyllableFrequency
                            || _dictManager.GetWordFrequency(typedSecond) >= RareSyllableFrequency))
                        continue;

                    var candidateWindow = BuildWindow(norms, backNeighbours, pieceA, pieceB, fwdNeighbours);
                    double gain = ScoreSegmentation(candidateWindow) - typedScore;

                    double bar = MinGain;
                    if (changeA && changeB) bar = Math.Max(bar, StrongGain);
                    // Replacing a typed function word needs the strong bar of 4.0. A function word
                    // on the target side only does not raise it.
                    if ((changeA && FunctionWords.Contains(typedFirst)) ||
                        (changeB && FunctionWords.Contains(typedSecond)))
                        bar = Math.Max(bar, StrongGain);

                    if (gain < bar) continue;

                    // Gains within 1e-9 of each other count as a tie. The tie goes to the target
                    // pair with the higher corpus bigram count. Otherwise the first target in list
                    // order wins.
                    if (best == null || gain > best.Gain + 1e-9 ||
                        (Math.Abs(gain - best.Gain) < 1e-9 && TargetFrequency(pieceA, pieceB) > TargetFrequency(best.NewFirst, best.NewSecond)))
                    {
                        best = new Finding
                        {
                            First = i,
                            Second = nextIndex,
                            NewFirst = pieceA,
                            NewSecond = pieceB,
                            ChangeFirst = changeA,
                            ChangeSecond = changeB,
                            Gain = gain,
                            ContextPair = tokens[i].Text + " " + tokens[nextIndex].Text
                        };
                    }
                }

                if (best != null) findings.Add(best);
            }

            return findings;
        }

        private int TargetFrequency(string a, string b)
        {
            return _dictManager.GetBigramFrequency(a, b);
        }

        private SpellCheckIssue CreateIssue(List<TextToken> tokens, string normText, Finding f)
        {
            var first = tokens[f.First];
            var second = tokens[f.Second];

            int start, end;
            string suggestedText;

            if (f.ChangeFirst && f.ChangeSecond)
            {
                start = first.Start;
                end = second.End;
                suggestedText =
                    MatchCase(first.Text, f.NewFirst) + " " + MatchCase(second.Text, f.NewSecond);
            }
            else if (f.ChangeFirst)
            {
                start = first.Start;
                end = first.End;
                suggestedText = MatchCase(first.Text, f.NewFirst);
            }
            else
            {
                start = second.Start;
                end = second.End;
                suggestedText = MatchCase(second.Text, f.NewSecond);
            }

            // The message shows the whole pair. A word that is not changed keeps its text exactly
            // as typed.
            string suggestedPair =
                (f.ChangeFirst ? MatchCase(first.Text, f.NewFirst) : first.Text)
                + " "
                + (f.ChangeSecond ? MatchCase(second.Text, f.NewSecond) : second.Text);

            return new SpellCheckIssue
            {
                Start = start,
                End = end,
                Original = normText.Substring(start, end - start),
                Type = SpellCheckIssueType.Spelling,
                Severity = SpellCheckSeverity.Warning,
                RuleId = RuleIdValue,
                Source = "Bộ dữ liệu kiểm tra chính tả V-Format (cụm từ thông dụng)",
                Description = string.Format(
                    "Từ có thật nhưng sai dấu so với ngữ cảnh: \"{0}\" có thể là \"{1}\".",
                    f.ContextPair, suggestedPair),
                WhenToUse = string.Format(
                    "Dùng \"{0}\" khi đúng với nghĩa của câu.", suggestedPair),
                WhenNotToUse = string.Format(
                    "Nếu \"{0}\" là đúng ý (tên riêng, thuật ngữ, cách viết có chủ đích), chọn Bỏ qua.",
                    f.ContextPair),
                UsageGuide =
                    "Lỗi thường gặp khi gõ lại văn bản từ ảnh chụp, bản quét hoặc gõ nhanh: "
                    + "mỗi chữ đều có nghĩa nhưng đặt cạnh nhau thì không thành từ.",
                Suggestions = { new SpellSuggestion(suggestedText, 0.9, "Hợp với ngữ cảnh hơn") }
            };
        }

        /// <summary>
        /// Is the pair already known — as a safe pair, a collocation, a compound or
        /// part of one, or a bigram in any of its spelling variants?
        /// </summary>
        private bool IsKnownPair(string a, string b)
        {
            string key = a + " " + b;

            // A listed rare pair is never taken as known.
            if (_dictManager.IsContextRareWord(key))
                return false;

            if (_dictManager.IsContextSafePair(key))
                return true;

            if (_dictManager.IsContextCollocation(key))
                return true;

            return InSet(a, b, _compoundPairs)
                || InSet(a, b, _compoundSubPairs)
                || HasBigram(a, b);
        }

        private bool HasBigram(string a, string b)
        {
            // Any spelling variant with a bigram count above 0 makes the pair known. Exact
            // spelling is not required.
            foreach (var x in Spellings(a))
                foreach (var y in Spellings(b))
                    if (_dictManager.GetBigramFrequency(x, y) > 0) return true;
            return false;
        }

        private static bool InSet(string a, string b, HashSet<string> set)
        {
            foreach (var x in Spellings(a))
                foreach (var y in Spellings(b))
                    if (set.Contains(x + " " + y)) return true;
            return false;
        }

        private static IEnumerable<string> Spellings(string w)
        {
            yield return w;
            string alt = VietnameseUnicodeNormalizer.GetAlternativeTonePlacement(w);
            if (!string.IsNullOrEmpty(alt) && !string.Equals(alt, w, StringComparison.Ordinal)) yield return alt;
            string yi = SwapFinalIY(w);
            if (yi != null) yield return yi;
        }

        private bool IsFunctionPair(string a, string b)
        {
            return FunctionWords.Contains(a) || FunctionWords.Contains(b);
        }

        /// <summary>log10 of the pair's bigram count, capped at BigramLogCap.</summary>
        private double BigramBonus(string a, string b)
        {
            int frequency = _dictManager.GetBigramFrequency(a, b);
            // Examples: a count of 50 gives 1.70, and a count of 1000 gives 3.0, capped to 2.5. A
            // count of 0 or less gives no bonus.
            return frequency <= 0 ? 0.0 : Math.Min(Math.Log10(frequency), BigramLogCap);
        }

        /// <summary>
        /// What the lexicon knows about one segment pair: collocation, compound,
        /// part of a compound or safe pair, plus the bigram bonus.
        /// </summary>
        private double LexicalScore(string a, string b)
        {
            string key = a + " " + b;

            // A pair with a function word is a unit only as a listed compound.
            if (IsFunctionPair(a, b) && !_compoundPairs.Contains(key)) return 0.0;

            double score = 0.0;

            if (_dictManager.IsContextCollocation(key))
                score = 4.0;
            else if (_dictManager.IsContextRareWord(key))
                score = 0.0;
            else if (InSet(a, b, _compoundPairs))
                score = 3.0;
            else if (InSet(a, b, _compoundSubPairs))
                score = 2.0;
            else if (_dictManager.IsContextSafePair(key))
                score = 2.0;

            double bonus = BigramBonus(a, b);
            // For a function-word pair, which reaches this line only as a listed compound, just
            // half the bigram bonus is added.
            if (bonus > 0.0) score += IsFunctionPair(a, b) ? bonus * 0.5 : bonus;

            return score;
        }

        /// <summary>Evidence of a pair with a function word: collocation and half its bigram bonus.</summary>
        private double FunctionScore(string a, string b)
        {
            if (!IsFunctionPair(a, b)) return 0.0;
            // A collocation gives 2.5, plus half the bigram bonus. Example: a count of 100 gives
            // 2.5 + 1.0 = 3.5.
            return (_dictManager.IsContextCollocation(a + " " + b) ? 2.5 : 0.0)
                 + BigramBonus(a, b) * 0.5;
        }

        /// <summary>
        /// A collocation triple is worth 7.0, a three-word compound 4.5.
        /// </summary>
        private double TripleScore(string a, string b, string c)
        {
            string key = a + " " + b + " " + c;
            if (_collocationTriples.Contains(key)) return 7.0;
            if (_compoundTriples.Contains(key)) return 4.5;
            return 0.0;
        }

        /// <summary>
        /// Best segmentation of the window into pairs and triples, plus the
        /// function-word evidence of every adjacent pair.
        /// </summary>
        private double ScoreSegmentation(List<string> ws)
        {
            int n = ws.Count;
            // The array has three extra slots, so score[i + 2] and score[i + 3] read 0 past the
            // end of the window. No bounds checks are needed inside the loop.
            var score = new double[n + 3];

            // score[i] = max(score[i+1], pair + score[i+2], triple + score[i+3]).
            for (int i = n - 1; i >= 0; i--)
            {
                // Leaving word i unpaired costs nothing, so score[i] is never below score[i + 1].
                // Every score is therefore at least 0.
                double cmax = score[i + 1];
                if (i + 1 < n)
                    cmax = Math.Max(cmax, LexicalScore(ws[i], ws[i + 1]) + score[i + 2]);
                if (i + 2 < n)
                {
                    double triple = TripleScore(ws[i], ws[i + 1], ws[i + 2]);
                    if (triple > 0.0)
                        cmax = Math.Max(cmax, triple + score[i + 3]);
                }
                score[i] = cmax;
            }

            double total = score[0];

            // Function-word evidence of each adjacent pair, added over the whole line.
            for (int i = 0; i + 1 < n; i++)
                total += FunctionScore(ws[i], ws[i + 1]);

            return total;
        }

        /// <summary>
        /// The pair with up to WindowWords words either side.
        /// </summary>
        private static List<string> BuildWindow(Dictionary<int, string> norms,
            List<int> left, string a, string b, List<int> right)
        {
            var ws = new List<string>(left.Count + right.Count + 2);
            for (int i = 0; i < left.Count; i++) ws.Add(norms[left[i]]);
            ws.Add(a);
            // The candidate pieces go in the middle, while the neighbours keep their current
            // norms, which include corrections from earlier passes.
            ws.Add(b);
            for (int i = 0; i < right.Count; i++) ws.Add(norms[right[i]]);
            return ws;
        }

        private static List<int> CollectNeighbours(List<TextToken> tokens, int from, int direction)
        {
            var indices = new List<int>();
            int cur = from;
            for (int i = 0; i < WindowWords; i++)
            {
                cur = direction < 0 ? GetPrevWordIndex(tokens, cur) : GetNextWordIndex(tokens, cur);
                if (cur == -1) break;
                // Inserting at the front keeps the left neighbours in text order, nearest word
                // last.
                if (direction < 0) indices.Insert(0, cur);
                else indices.Add(cur);
            }

            return indices;
        }

        private static int GetPrevWordIndex(List<TextToken> tokens, int currentIndex)
        {
            for (int i = currentIndex - 1; i >= 0; i--)
            {
                if (tokens[i].Type != TokenType.Whitespace)
                {
                    // Any non-whitespace token that is not a word, such as punctuation, ends the
                    // search. A window never crosses it.
                    return tokens[i].Type == TokenType.Word ? i : -1;
                }
            }

            return -1;
        }

        /// <summary>The next non-whitespace token if it is a word, otherwise -1.</summary>
        private static int GetNextWordIndex(List<TextToken> tokens, int currentIndex)
        {
            for (int i = currentIndex + 1; i < tokens.Count; i++)
            {
                if (tokens[i].Type != TokenType.Whitespace)
                {
                    return tokens[i].Type == TokenType.Word ? i : -1;
                }
            }

            return -1;
        }

        private void EnsureBuilt()
        {
            // This is double-checked locking. _built is volatile and set last, so a thread that
            // sees true also sees every set and index assigned before it.
            if (_built) return;

            lock (_buildLock)
            {
                if (_built) return;

                var compoundPairs = new HashSet<string>(StringComparer.Ordinal);
                var compoundSubPairs = new HashSet<string>(StringComparer.Ordinal);
                var compoundTriples = new HashSet<string>(StringComparer.Ordinal);
                var collocationTriples = new HashSet<string>(StringComparer.Ordinal);
                var targets = new Dictionary<string, List<string>>(StringComparer.Ordinal);

                // Snapshot entries (the extension can still be loading).
                var entries = new List<string>();
                // The multi-word entries are copied first so the loop below does not enumerate a
                // collection that may change. If it changes while being copied, the copy is
                // abandoned and the build is left undone, to be tried again on the next check.
                try { entries.AddRange(_dictManager.MultiWordEntries); }
                catch (InvalidOperationException) { return; }

                foreach (var entry in entries)
                {
                    var w = SplitLower(entry);
                    if (w.Length == 2) compoundPairs.Add(w[0] + " " + w[1]);
                    if (w.Length == 3) compoundTriples.Add(w[0] + " " + w[1] + " " + w[2]);
                    for (int i = 0; i + 1 < w.Length; i++)
                        compoundSubPairs.Add(w[i] + " " + w[i + 1]);
                }

                // These are published before the collocation loop because AddTarget and the later
                // lookups only need them to be complete at the moment _built is set.
                _compoundPairs = compoundPairs;
                _compoundSubPairs = compoundSubPairs;
                _compoundTriples = compoundTriples;

                foreach (var entry in _dictManager.ContextCollocations)
                {
                    var w = entry.Split(' ');
                    if (w.Length == 2) AddTarget(targets, w[0], w[1]);
                    else if (w.Length == 3)
                    {
                        collocationTriples.Add(entry);
                        // A three-word collocation adds both of its inner pairs as targets,
                        // besides being scored whole as a triple.
                        AddTarget(targets, w[0], w[1]);
                        AddTarget(targets, w[1], w[2]);
                    }
                }

                // Frequent corpus bigrams without function words are targets too.
                foreach (var key in _dictManager.BigramKeys)
                {
                    var w = SplitLower(key);
                    if (w.Length != 2) continue;
                    if (FunctionWords.Contains(w[0]) || FunctionWords.Contains(w[1])) continue;
                    // Only corpus bigrams seen at least 1000 times become targets. This keeps rare
                    // pairs from pulling typed text toward them.
                    if (_dictManager.GetBigramFrequency(w[0], w[1]) < MinTargetBigram) continue;
                    AddTarget(targets, w[0], w[1]);
                }

                _collocationTriples = collocationTriples;
                _targetsByFoldedPair = targets;
                _built = true;
            }
        }

        private void AddTarget(Dictionary<string, List<string>> index, string a, string b)
        {
            // A target whose words are not both core syllables could never match typed text,
            // because typed pairs must pass the same check.
            if (!_dictManager.IsCoreSyllable(a) || !_dictManager.IsCoreSyllable(b)) return;
            string full = a + " " + b;
            string folded = FoldPair(a, b);
            List<string> pairs;
            if (!index.TryGetValue(folded, out pairs))
            {
                pairs = new List<string>();
                index[folded] = pairs;
            }
            // The same pair can come from a collocation, a triple and a bigram. It is stored once
            // so that a target is not scored twice.
            if (!pairs.Contains(full)) pairs.Add(full);
        }

        private static string[] SplitLower(string text)
        {
            string norm = VietnameseUnicodeNormalizer.NormalizeNfc(text).ToLowerInvariant();
            return norm.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string FoldPair(string a, string b)
        {
            // The folded key is lowercased after folding, so typed and target pairs differing only
            // in case or diacritics meet in the same list.
            return SpellDictionaryManager.FoldDiacritics(a + " " + b).ToLowerInvariant();
        }

        /// <summary>Is there at least one letter beyond ASCII?</summary>
        private static bool HasNonAsciiLetter(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Only letters count. An accented digit or symbol does not mark a word as
                // accented.
                if (char.IsLetter(c) && c > 127) return true;
            }
            return false;
        }

        /// <summary>
        /// Reproduces the original word's letter case on the replacement:
        /// all-caps evidence stays all-caps, a Title token keeps its initial,
        /// anything else is taken as offered.
        /// </summary>
        private static string MatchCase(string original, string target)
        {
            if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(target)) return target;

            bool allUpper = true;
            bool hasLetter = false;
            for (int i = 0; i < original.Length; i++)
            {
                char c = original[i];
                if (char.IsLetter(c))
                {
                    hasLetter = true;
                    if (!char.IsUpper(c)) { allUpper = false; break; }
                }
            }

            // A single capital letter such as "A" is not treated as all-caps. It falls through to
            // the Title rule, so only the first letter of the replacement is raised.
            if (hasLetter && allUpper && original.Length > 1)
                return target.ToUpperInvariant();

            // When original is lowercase or mixed without a leading capital, the target is
            // returned unchanged in lowercase.
            if (char.IsUpper(original[0]))
                return char.ToUpperInvariant(target[0]) + target.Substring(1);

            return target;
        }
    }
}
