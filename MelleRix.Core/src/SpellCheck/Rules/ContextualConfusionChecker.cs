/*
 * Flags multi-word phrases that the dictionary manager lists as confusable, provided the
 * neighbouring words meet each entry's context limits. Check gathers a run of up to
 * MaxConfusablePhraseWords word tokens separated only by whitespace, then tries the joined phrase
 * from the longest length down to two words. A hit that passes ContextAllows becomes an issue
 * through CreateIssue, which carries the entry's guidance and offers its replacement recased by
 * MatchCase. The indices of all matched tokens are also returned through matchedTokenIndices.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.Core.SpellCheck.Processing;
using MelleRix.Core.SpellCheck.Engine;

namespace MelleRix.Core.SpellCheck.Rules
{
    /// <summary>
    /// Kiểm tra lỗi nhầm lẫn cụm từ. Hỗ trợ ngữ cảnh trước/sau (để gợi ý chính xác
    /// theo Viện Ngôn ngữ học) và trả về phần mô tả, mẹo phân biệt, ví dụ tham khảo.
    /// </summary>
    public class ContextualConfusionChecker
    {
        /// <summary>
        /// Supplies the phrase length limit, the confusable phrase table and the set of phrases the
        /// user has accepted.
        /// </summary>
        private readonly SpellDictionaryManager _dictManager;

        public ContextualConfusionChecker(SpellDictionaryManager dictManager)
        {
            _dictManager = dictManager;
        }

        /// <summary>
        /// Quét tokens, tìm cụm khớp từ điển và đánh dấu chỉ số token bị khớp.
        /// </summary>
        public List<SpellCheckIssue> Check(List<TextToken> tokens, string normText, SpellCheckProfile profile, out HashSet<int> matchedTokenIndices)
        {
            var issues = new List<SpellCheckIssue>();
            matchedTokenIndices = new HashSet<int>();

            if (tokens == null || tokens.Count == 0) return issues;
            
            int count = tokens.Count;
            
            for (int i = 0; i < count; i++)
            {
                var token = tokens[i];
                if (token.Type != TokenType.Word)
                    continue;

                // Punctuation or any other token that is neither whitespace nor a word ends the
                // run, because GetNextWordIndex returns -1 there. A run can therefore be shorter
                // than the limit, and a one-word run tries no phrase.
                var wordIndices = new List<int> { i };
                int lastWordIdx = i;
                
                // Collect up to MaxConfusablePhraseWords words
                for (int j = 1; j < _dictManager.MaxConfusablePhraseWords; j++)
                {
                    int nextWordIdx = GetNextWordIndex(tokens, lastWordIdx);
                    if (nextWordIdx == -1) break;
                    
                    wordIndices.Add(nextWordIdx);
                    lastWordIdx = nextWordIdx;
                }

                // Try to match the longest phrase first
                for (int len = wordIndices.Count; len >= 2; len--)
                {
                    // The lookup key joins the token texts with a single space whatever the
                    // original gap was, and it keeps the text's casing.
                    var sb = new StringBuilder();
                    for (int k = 0; k < len; k++)
                    {
                        if (k > 0) sb.Append(' ');
                        sb.Append(tokens[wordIndices[k]].Text);
                    }
                    
                    string phrase = sb.ToString();
                    ConfusablePhraseEntry entry;
                    
                    // A phrase the user accepted is passed over at this length only; shorter
                    // prefixes of the same run are still tried.
                    if (_dictManager.TryGetConfusablePhrase(phrase, out entry) && !_dictManager.IsUserAccepted(phrase))
                    {
                        if (ContextAllows(tokens, wordIndices[0], wordIndices[len - 1], entry))
                        {
                            var startToken = tokens[wordIndices[0]];
                            var endToken = tokens[wordIndices[len - 1]];

                            issues.Add(CreateIssue(startToken, endToken, normText, phrase, entry));
                            
                            for (int k = 0; k < len; k++)
                            {
                                matchedTokenIndices.Add(wordIndices[k]);
                            }
                            
                            // Move index forward to avoid overlapping phrase matching
                            i = wordIndices[len - 1];
                            // Stopping here keeps shorter prefixes from also matching. Because i
                            // is set to the last matched word, the outer i++ resumes after the
                            // phrase, so a word joins at most one finding.
                            break;
                        }
                    }
                }
            }

            return issues;
        }

        /// <summary>
        /// Rejects the match when the word just before the phrase is in not_after, or the word just
        /// after it is in not_before. If only_before is set, the following word must be listed
        /// there, and when there is no following word the list must contain the literal
        /// "&lt;END&gt;". Neighbours are found only across whitespace tokens, so adjacent
        /// punctuation counts as no word. Their text is NFC-normalized and lower-cased before the
        /// lookup.
        /// </summary>
        private static bool ContextAllows(List<TextToken> tokens, int firstIndex, int lastIndex, ConfusablePhraseEntry entry)
        {
            if (entry.not_after != null)
            {
                int prevIdx = GetPrevWordIndex(tokens, firstIndex);
                if (prevIdx != -1 && entry.not_after.Contains(NormalizeWord(tokens[prevIdx].Text)))
                    return false;
            }
            
            int nextIdx = GetNextWordIndex(tokens, lastIndex);
            string nextWord = nextIdx != -1 ? NormalizeWord(tokens[nextIdx].Text) : null;
            
            if (entry.not_before != null && nextWord != null && entry.not_before.Contains(nextWord))
                return false;
            
            if (entry.only_before != null)
            {
                if (nextWord == null) return entry.only_before.Contains("<END>");
                return entry.only_before.Contains(nextWord);
            }
            
            return true;
        }

        private static string NormalizeWord(string text)
        {
            return VietnameseUnicodeNormalizer.NormalizeNfc(text).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the index of the nearest earlier token when only whitespace tokens lie between
        /// and that token is a word, and -1 otherwise. GetNextWordIndex does the same going
        /// forward.
        /// </summary>
        private static int GetPrevWordIndex(List<TextToken> tokens, int currentIndex)
        {
            for (int i = currentIndex - 1; i >= 0; i--)
            {
                if (tokens[i].Type == TokenType.Whitespace) continue;
                return tokens[i].Type == TokenType.Word ? i : -1;
            }
            return -1;
        }

        private static int GetNextWordIndex(List<TextToken> tokens, int currentIndex)
        {
            for (int i = currentIndex + 1; i < tokens.Count; i++)
            {
                if (tokens[i].Type == TokenType.Whitespace) continue;
                return tokens[i].Type == TokenType.Word ? i : -1;
            }
            return -1;
        }

        private static SpellCheckIssue CreateIssue(TextToken startToken, TextToken endToken, string fullText, string phrase, ConfusablePhraseEntry entry)
        {
            int start = startToken.Start;
            int end = endToken.End;
            // The span runs from the first word's Start to the last word's End, so it keeps the
            // original spacing. The token offsets must index into fullText.
            string original = fullText.Substring(start, end - start);

            // Only an entry severity equal to "warning", ignoring case, lowers the default Error;
            // any other text keeps Error.
            var severity = SpellCheckSeverity.Error;
            if (!string.IsNullOrEmpty(entry.severity) && entry.severity.Equals("warning", StringComparison.OrdinalIgnoreCase))
            {
                severity = SpellCheckSeverity.Warning;
            }

            var issue = new SpellCheckIssue
            {
                Start = start,
                End = end,
                Original = original,
                Type = SpellCheckIssueType.Spelling,
                Severity = severity,
                RuleId = "CONTEXTUAL_CONFUSION",
                Source = !string.IsNullOrEmpty(entry.source) ? entry.source : "Từ điển tiếng Việt Viện Ngôn ngữ học",
                Description = !string.IsNullOrEmpty(entry.description) ? entry.description : $"Cụm từ dễ nhầm lẫn: nên dùng '{entry.replacement}' thay cho '{original}'.",
                WhenToUse = entry.when_to_use,
                WhenNotToUse = entry.when_not_to_use,
                UsageGuide = entry.usage_guide
            };

            if (entry.examples != null && entry.examples.Count > 0)
            {
                issue.Examples = new List<string>(entry.examples);
            }

            string matchedReplacement = MatchCase(original, entry.replacement);
            issue.Suggestions.Add(new SpellSuggestion(matchedReplacement, 0.98, "Từ ngữ chuẩn mực trong văn bản"));

            return issue;
        }

        /// <summary>
        /// If original is longer than one character and every letter in it is uppercase, target is
        /// fully uppercased, so "AB" turns "xy" into "XY". If only its first character is
        /// uppercase, just target's first character is raised, so "Ab" gives "Xy". Otherwise target
        /// is returned unchanged. An original with no letters, such as "12", also counts as all
        /// uppercase.
        /// </summary>
        private static string MatchCase(string original, string target)
        {
            if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(target)) return target;
            
            bool isAllUpper = true;
            for (int k = 0; k < original.Length; k++)
            {
                char c = original[k];
                if (char.IsLetter(c) && !char.IsUpper(c) && c != 'Đ')
                {
                    isAllUpper = false;
                    break;
                }
            }

            if (isAllUpper && original.Length > 1)
                return target.ToUpperInvariant();

            if (char.IsUpper(original[0]))
                return char.ToUpperInvariant(target[0]) + (target.Length > 1 ? target.Substring(1) : string.Empty);

            return target;
        }
    }
}
