/*
 * Warns under the LegalNormative profile when an abbreviation is used for the first time without
 * its full form within a 15-token window. An abbreviation is recognized either by the dictionary
 * manager or by the built-in table, and only the table supplies full forms. A table abbreviation
 * without its full form nearby gets a suggestion of the form "full form (abbreviation)".
 * _seenAbbreviations persists across Check calls until ResetDocumentSession, so each abbreviation
 * is examined only at its first occurrence in a session.
 */
using System;
using System.Collections.Generic;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.Core.SpellCheck.Processing;
using MelleRix.Core.SpellCheck.Engine;

namespace MelleRix.Core.SpellCheck.Rules
{
    public class AbbreviationChecker
    {
        /// <summary>
        /// Keys are ordinal and case-sensitive, so "ubnd" or "Ubnd" is not found here; only the
        /// dictionary manager could still recognize them.
        /// </summary>
        private static readonly Dictionary<string, string> AbbreviationFullForms = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "UBND", "Ủy ban nhân dân" },
            { "HĐND", "Hội đồng nhân dân" },
            { "CP", "Chính phủ" },
            { "TTg", "Thủ tướng Chính phủ" },
            { "BGDĐT", "Bộ Giáo dục và Đào tạo" },
            { "BQP", "Bộ Quốc phòng" },
            { "BNV", "Bộ Nội vụ" },
            { "BTP", "Bộ Tư pháp" },
            { "QH", "Quốc hội" },
            { "UBTVQH", "Ủy ban Thường vụ Quốc hội" },
            { "VPCP", "Văn phòng Chính phủ" },
            { "BHXH", "Bảo hiểm xã hội" }
        };

        private readonly SpellDictionaryManager _dictManager;
        /// <summary>
        /// Lives as long as the checker instance, so one document's abbreviations carry into the
        /// next call unless the session is reset.
        /// </summary>
        private readonly HashSet<string> _seenAbbreviations;

        public AbbreviationChecker(SpellDictionaryManager dictManager)
        {
            _dictManager = dictManager;
            _seenAbbreviations = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Reset session to allow testing and multi-session validations.
        /// </summary>
        public void ResetDocumentSession()
        {
            // Must be called between documents; otherwise an abbreviation first seen in an earlier
            // document is never flagged again.
            _seenAbbreviations.Clear();
        }

        public List<SpellCheckIssue> Check(List<TextToken> tokens, string fullText, SpellCheckProfile profile)
        {
            List<SpellCheckIssue> issues = new List<SpellCheckIssue>();
            if (tokens == null || tokens.Count == 0) return issues;

            bool isLegal = (profile == SpellCheckProfile.LegalNormative);
            // Other profiles return before touching the session set, so they do not mark anything
            // as seen.
            if (!isLegal) return issues;

            for (int i = 0; i < tokens.Count; i++)
            {
                TextToken token = tokens[i];
                // Number and other non-skipped token types are still checked as abbreviations.
                if (token.Type == TokenType.Protected || token.Type == TokenType.Whitespace || token.Type == TokenType.Punctuation)
                {
                    continue;
                }

                string word = token.Text;
                bool isAbbr = _dictManager.IsAbbreviation(word) || AbbreviationFullForms.ContainsKey(word);

                if (isAbbr)
                {
                    if (!_seenAbbreviations.Contains(word))
                    {
                        string fullForm = null;
                        // Dictionary-only abbreviations leave fullForm null, so HasFullFormNearby
                        // reports true for them and no issue is raised.
                        AbbreviationFullForms.TryGetValue(word, out fullForm);

                        bool fullFormFound = HasFullFormNearby(tokens, i, fullForm);

                        if (!fullFormFound)
                        {
                            SpellCheckIssue issue = new SpellCheckIssue
                            {
                                Start = token.Start,
                                End = token.End,
                                Original = word,
                                Type = SpellCheckIssueType.Abbreviation,
                                Severity = SpellCheckSeverity.Warning,
                                RuleId = "LEGAL_ABBR_FIRST_USE",
                                Source = "Nghị định 78/2025/NĐ-CP, Điều 60, Khoản 4",
                                Description = $"Từ ngữ viết tắt '{word}' cần có dạng đầy đủ ở lần xuất hiện đầu tiên trong văn bản."
                            };

                            if (!string.IsNullOrEmpty(fullForm))
                            {
                                // The suggestion reads, for example, "Ủy ban nhân dân (UBND)".
                                issue.Suggestions.Add(new SpellSuggestion($"{fullForm} ({word})", 0.9, "Bổ sung dạng đầy đủ lần đầu"));
                            }

                            issues.Add(issue);
                        }

                        // Recorded whether or not an issue was raised, so later occurrences are
                        // skipped even when the first one had its full form nearby.
                        _seenAbbreviations.Add(word);
                    }
                }
            }

            return issues;
        }

        /// <summary>
        /// Concatenates the texts of up to 15 tokens before the index and up to 14 after it, then
        /// searches for the full form ordinally, ignoring case. At index 20 it scans tokens 5–19
        /// and 21–34. Whitespace tokens are appended too, so multi-word full forms keep their
        /// spacing, but those tokens also use up the window.
        /// </summary>
        private static bool HasFullFormNearby(List<TextToken> tokens, int currentIndex, string fullForm)
        {
            // No known full form means there is nothing to look for, and true suppresses the
            // warning.
            if (string.IsNullOrEmpty(fullForm)) return true;

            // Look backward up to 15 tokens
            int start = Math.Max(0, currentIndex - 15);
            System.Text.StringBuilder sbBack = new System.Text.StringBuilder();
            for (int j = start; j < currentIndex; j++)
            {
                sbBack.Append(tokens[j].Text);
            }

            string backText = sbBack.ToString();
            if (backText.IndexOf(fullForm, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Look forward up to 15 tokens
            int end = Math.Min(tokens.Count, currentIndex + 15);
            System.Text.StringBuilder sbFront = new System.Text.StringBuilder();
            for (int j = currentIndex + 1; j < end; j++)
            {
                sbFront.Append(tokens[j].Text);
            }

            string frontText = sbFront.ToString();
            if (frontText.IndexOf(fullForm, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }
    }
}
