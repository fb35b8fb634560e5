/*
 * Reports words and two-word phrases typed twice in a row in the normalized text. A first pass
 * catches a lone "ngày" word that is followed by a protected token which itself starts with "ngày"
 * and then a digit. The main pass walks the list of word-token indices, testing an A B A B phrase
 * repeat before a single doubled word, and it steps past anything it reports. A single double
 * listed in the dictionary or in AllowedDoubles is kept unless it is a date word followed by a
 * number, and no token in skipTokenIndices is ever part of a finding. Words count as neighbours
 * only when the text between them is non-empty and holds nothing but spaces, no-break spaces or
 * tabs.
 */
using System;
using System.Collections.Generic;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.Core.SpellCheck.Processing;

using MelleRix.Core.SpellCheck.Engine;

namespace MelleRix.Core.SpellCheck.Rules
{
    /// <summary>
    /// Phát hiện lặp từ/cụm từ do gõ nhầm: "ngày ngày 01/06", "các các văn bản",
    /// "trong trong kế hoạch". An toàn: chỉ xét từ giống hệt cạnh nhau, bỏ qua từ được
    /// bảo vệ và từ đã nằm trong cụm nhầm lẫn; từ láy/nhấn mạnh hợp lệ (ai ai, nhà nhà,
    /// vừa vừa...) không bị báo. Severity Warning/Info để người dùng tự xác nhận.
    /// </summary>
    public class RepetitionChecker
    {
        /// <summary>
        /// Used to exempt doubled forms, lower-cased and joined by spaces, that are listed as
        /// dictionary words.
        /// </summary>
        private readonly SpellDictionaryManager _dict;
        /// <summary>
        /// Membership never causes a report by itself. It raises a reported double from Info with
        /// REPEAT_WORD_REVIEW to Warning with REPEAT_WORD, and the comparison ignores case.
        /// </summary>
        private static readonly HashSet<string> FunctionWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "và", "của", "là", "các", "những", "được", "trong", "cho", "để", "với", "thì", "mà",
            "này", "đã", "sẽ", "đang", "bị", "theo", "về", "tại", "khi", "nếu", "nhưng", "hoặc",
            "vì", "do", "nên", "rằng", "cũng", "đều", "vào", "ở", "bởi", "tới", "đến", "hay", "như",
            "một", "từng", "qua", "trên", "dưới", "sau", "trước", "giữa", "đối", "với", "số",
            "ngày", "tháng", "năm", "điều", "khoản", "điểm", "chương", "mục", "phần"
        };
        /// <summary>
        /// A doubled word in this set is not reported, unless it is a date word followed by a
        /// number (see dateRepeat).
        /// </summary>
        private static readonly HashSet<string> AllowedDoubles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ai", "người", "nhà", "ngày", "tháng", "năm", "đời", "mãi", "đâu", "nơi", "lúc", "khắp", "đi",
            "nào", "thôi", "vâng", "dạ", "ừ", "ồ", "à", "ha", "hi", "hu", "chiều", "sáng", "tối", "đêm",
            "từ", "vừa", "rất", "lắm", "quá", "cứ", "luôn", "dần", "đều"
        };
        /// <summary>
        /// The words whose doubling before a number, or before a protected token starting with a
        /// digit, is reported even when otherwise allowed.
        /// </summary>
        private static readonly HashSet<string> DateWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ngày", "tháng", "năm" };

        public RepetitionChecker(SpellDictionaryManager dict) { _dict = dict; }

        public List<SpellCheckIssue> Check(List<TextToken> tokens, string normText, HashSet<int> skipTokenIndices)
        {
            var results = new List<SpellCheckIssue>();
            if (tokens == null || tokens.Count < 2 || string.IsNullOrEmpty(normText))
                return results;

            // 0a) Lặp "ngày" trước ngày tháng: "ngày ngày 01/06/2025" (dạng tách thì là
            //     "Ngày" + "Ngày 01/06/2025" — từ được bảo vệ vì là ngày).
            for (int i = 0; i < tokens.Count - 1; i++)
            {
                var t0 = tokens[i];
                if (t0.Type != TokenType.Word || !t0.Text.Equals("ngày", StringComparison.OrdinalIgnoreCase)) continue;
                if (skipTokenIndices != null && skipTokenIndices.Contains(i)) continue;
                int j = i + 1;
                while (j < tokens.Count && tokens[j].Type == TokenType.Whitespace) j++;
                if (j >= tokens.Count || tokens[j].Type != TokenType.Protected) continue;
                var prot = tokens[j];
                // The first non-whitespace token after "ngày" must be Protected. Its text must be
                // longer than five characters, start with "ngày" and have whitespace at index 4,
                // so "ngày 1" qualifies but "ngày1" does not.
                if (prot.Text.Length <= 5 || !prot.Text.StartsWith("ngày", StringComparison.OrdinalIgnoreCase) || !char.IsWhiteSpace(prot.Text[4])) continue;
                // WhitespaceOnly also rejects an empty gap, so the two tokens must be separated by
                // at least one space, no-break space or tab.
                if (!WhitespaceOnly(normText, t0.End, prot.Start)) continue;
                int p = 4;
                while (p < prot.Text.Length && char.IsWhiteSpace(prot.Text[p])) p++;
                if (p >= prot.Text.Length || !char.IsDigit(prot.Text[p])) continue;
                // Example: "ngày" at 0..4, one space, then the protected token "ngày 01/06/2025"
                // starting at 5. Here dupStart is 9, so the issue covers "ngày ngày" at 0..9 and
                // suggests the single word, leaving the date intact.
                int dupStart = prot.Start + 4;
                results.Add(MakeIssue(t0.Start, dupStart, normText.Substring(t0.Start, dupStart - t0.Start), t0.Text, SpellCheckSeverity.Warning, "REPEAT_WORD",
                    "Từ 'ngày' bị lặp trước ngày tháng, có thể do gõ thừa."));
            }

            // Only Word tokens go into w, so numbers, protected spans and punctuation are never
            // compared. Adjacent still checks the raw text between consecutive entries.
            var w = new List<int>();
            for (int i = 0; i < tokens.Count; i++)
                if (tokens[i].Type == TokenType.Word) w.Add(i);

            int k0 = 0;
            while (k0 < w.Count - 1)
            {
                // Lặp cụm 2 từ liền nhau: "từ ngày từ ngày"
                if (k0 + 3 < w.Count && Adjacent(tokens, w, k0, k0 + 3, normText)
                    && SameWord(tokens[w[k0]], tokens[w[k0 + 2]]) && SameWord(tokens[w[k0 + 1]], tokens[w[k0 + 3]])
                    && !SameWord(tokens[w[k0]], tokens[w[k0 + 1]]) && !Skipped(skipTokenIndices, w, k0, k0 + 3))
                {
                    string phrase = tokens[w[k0]].Text + " " + tokens[w[k0 + 1]].Text;
                    string phrase2 = phrase + " " + tokens[w[k0 + 2]].Text + " " + tokens[w[k0 + 3]].Text;
                    // For "từ ngày từ ngày" the suggestion is "từ ngày", unless the lower-cased
                    // four-word string is a dictionary word. The A≠B test leaves runs like "x x x
                    // x" to the single-word check.
                    if (!_dict.ContainsWord(phrase2.ToLowerInvariant()))
                    {
                        int s = tokens[w[k0]].Start, e = tokens[w[k0 + 3]].End;
                        results.Add(MakeIssue(s, e, normText.Substring(s, e - s), phrase, SpellCheckSeverity.Warning, "REPEAT_PHRASE",
                            string.Format("Cụm từ '{0}' bị lặp lại liền nhau, có thể do gõ thừa.", phrase)));
                        // All four words are consumed, so the second half is not rechecked as a
                        // single-word double.
                        k0 += 4;
                        continue;
                    }
                }

                if (Adjacent(tokens, w, k0, k0 + 1, normText)
                    && SameWord(tokens[w[k0]], tokens[w[k0 + 1]]) && !Skipped(skipTokenIndices, w, k0, k0 + 1))
                {
                    var t1 = tokens[w[k0]]; var t2 = tokens[w[k0 + 1]];
                    string lower = t1.Text.ToLowerInvariant();
                    string two = lower + " " + lower;
                    int after = w[k0 + 1] + 1;
                    while (after < tokens.Count && tokens[after].Type == TokenType.Whitespace) after++;
                    // A doubled date word directly followed by a number, or by a protected slash
                    // date such as "1/6", is treated as a typing slip even when it appears in
                    // AllowedDoubles.
                    bool dateRepeat = after < tokens.Count
                        && (tokens[after].Type == TokenType.Number || tokens[after].Type == TokenType.Protected && char.IsDigit(tokens[after].Text[0]))
                        && DateWords.Contains(lower);
                    // For "năm", a preceding word from this list cancels dateRepeat, and the
                    // double falls back to the dictionary and AllowedDoubles test. That word is
                    // the previous entry in w and need not sit directly before the double.
                    if (dateRepeat && lower == "năm" && k0 > 0)
                    {
                        var beforeYear = tokens[w[k0 - 1]].Text.ToLowerInvariant();
                        if (beforeYear == "trong" || beforeYear == "suốt" || beforeYear == "qua" || beforeYear == "sau"
                            || beforeYear == "trước" || beforeYear == "khoảng" || beforeYear == "hơn" || beforeYear == "gần")
                            dateRepeat = false;
                    }
                    // "ngày ngày" followed by a word is allowed through AllowedDoubles and not
                    // reported. Followed by a Number token it sets dateRepeat, so it is reported
                    // as a Warning.
                    bool allowed = !dateRepeat && (_dict.ContainsWord(two) || AllowedDoubles.Contains(lower));
                    // A double whose token has no letter at all is never reported.
                    if (!allowed && !IsNumberLike(t1.Text))
                    {
                        bool fn = FunctionWords.Contains(lower) || dateRepeat;
                        results.Add(MakeIssue(t1.Start, t2.End, normText.Substring(t1.Start, t2.End - t1.Start), t1.Text,
                            fn ? SpellCheckSeverity.Warning : SpellCheckSeverity.Info,
                            fn ? "REPEAT_WORD" : "REPEAT_WORD_REVIEW",
                            fn ? string.Format("Từ '{0}' bị lặp hai lần liền nhau, có thể do gõ thừa.", t1.Text)
                               : string.Format("Từ '{0}' đứng lặp hai lần. Nếu không phải dụng ý (láy, nhấn mạnh) thì nên bỏ bớt một lần.", t1.Text)));
                        // After a report both words are consumed. Otherwise k0++ lets the second
                        // word pair with the one after it.
                        k0 += 2;
                        continue;
                    }
                }

                k0++;
            }

            return results;
        }

        /// <summary>
        /// True only if every gap between w[from] and w[to] is non-empty and holds just spaces,
        /// no-break spaces or tabs. A line break, punctuation, or two touching tokens break
        /// adjacency.
        /// </summary>
        private static bool Adjacent(List<TextToken> tokens, List<int> w, int from, int to, string text)
        {
            // Giữa hai từ chỉ được có khoảng trắng (dấu cách, tab).
            for (int x = from; x < to; x++)
            {
                int a = tokens[w[x]].End, b = tokens[w[x + 1]].Start;
                if (!WhitespaceOnly(text, a, b)) return false;
            }
            return true;
        }

        private static bool WhitespaceOnly(string text, int start, int end)
        {
            if (start < 0 || end <= start || end > text.Length) return false;
            for (int x = start; x < end; x++)
            {
                char c = text[x];
                if (c != ' ' && c != '\u00A0' && c != '\t') return false;
            }
            return true;
        }

        private static bool SameWord(TextToken a, TextToken b)
        {
            return string.Equals(a.Text, b.Text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The range includes to, and each position is mapped through w to a token index before the
        /// lookup. A null or empty set skips nothing.
        /// </summary>
        private static bool Skipped(HashSet<int> skip, List<int> w, int from, int to)
        {
            if (skip == null || skip.Count == 0) return false;
            for (int x = from; x <= to; x++)
                if (skip.Contains(w[x])) return true;
            return false;
        }

        private static bool IsNumberLike(string s)
        {
            for (int i = 0; i < s.Length; i++)
                if (char.IsLetter(s[i])) return false;
            return true;
        }

        /// <summary>
        /// Every finding is typed Repetition and carries one suggestion at confidence 0.95, the
        /// text meant to replace the whole span.
        /// </summary>
        private static SpellCheckIssue MakeIssue(int start, int end, string original, string suggestion, SpellCheckSeverity severity, string ruleId, string description)
        {
            return new SpellCheckIssue
            {
                Start = start,
                End = end,
                Original = original,
                Type = SpellCheckIssueType.Repetition,
                Severity = severity,
                RuleId = ruleId,
                Source = "Quy tắc phát hiện từ lặp của V-Format",
                Description = description,
                Suggestions = { new SpellSuggestion(suggestion, 0.95, "Bỏ phần lặp") }
            };
        }
    }
}
