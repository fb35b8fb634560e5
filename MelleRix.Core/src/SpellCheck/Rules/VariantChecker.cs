/*
 * Suggests the education-sector i/y spelling variants listed in a fixed table. Issues are produced
 * only under the EducationOrthography profile, where each Word token whose whole text matches a
 * key, ignoring case, gets a Suggestion-severity issue carrying the preferred form in matching
 * case. Every other profile returns an empty list. Military and Party return before the profile
 * test, and the rest fall through to the end.
 */
using System;
using System.Collections.Generic;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.Core.SpellCheck.Processing;

namespace MelleRix.Core.SpellCheck.Rules
{
    public class VariantChecker
    {
        // Biến thể ưu tiên ngành giáo dục (QĐ 1989/QĐ-BGDĐT, Điều 9)
        private static readonly Dictionary<string, string> EducationPreferences = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "kỹ", "kĩ" },
            { "hy", "hi" },
            { "kỷ", "kỉ" },
            { "lý", "lí" },
            { "mỹ", "mĩ" },
            { "tỷ", "tỉ" },
            { "sỹ", "sĩ" }
        };

        public List<SpellCheckIssue> Check(List<TextToken> tokens, SpellCheckProfile profile)
        {
            List<SpellCheckIssue> issues = new List<SpellCheckIssue>();
            if (tokens == null || tokens.Count == 0) return issues;

            // The early return and the fall-through both give an empty list, so for these profiles
            // the only difference is when the method returns.
            if (profile == SpellCheckProfile.Military ||
                profile == SpellCheckProfile.Party)
            {
                return issues;
            }

            if (profile == SpellCheckProfile.EducationOrthography)
            {
                for (int i = 0; i < tokens.Count; i++)
                {
                    TextToken token = tokens[i];
                    // Only Word tokens are examined, and the whole token text must equal a table
                    // key; a syllable inside a longer token is not matched.
                    if (token.Type != TokenType.Word) continue;

                    string lowerWord = token.Text.ToLowerInvariant();
                    if (EducationPreferences.TryGetValue(lowerWord, out string preferred))
                    {
                        // The case of the word is carried over: "KỸ" becomes "KĨ", "Kỹ" becomes "Kĩ".
                        string suggestionText = token.Text == token.Text.ToUpperInvariant()
                            ? preferred.ToUpperInvariant()
                            : char.IsUpper(token.Text[0])
                            ? char.ToUpperInvariant(preferred[0]) + (preferred.Length > 1 ? preferred.Substring(1) : string.Empty)
                            : preferred;

                        // Severity is Suggestion rather than Warning; Original keeps the casing as
                        // typed, and the issue spans the token's own Start and End.
                        SpellCheckIssue issue = new SpellCheckIssue
                        {
                            Start = token.Start,
                            End = token.End,
                            Original = token.Text,
                            Type = SpellCheckIssueType.Variant,
                            Severity = SpellCheckSeverity.Suggestion,
                            RuleId = "EDU_ORTHOGRAPHY_I_Y",
                            Source = "Quyết định 1989/QĐ-BGDĐT, Điều 9",
                            Description = $"Quy định chính tả ngành giáo dục ưu tiên viết '{suggestionText}' thay cho '{token.Text}'."
                        };
                        // The suggestion carries a fixed confidence of 0.9.
                        issue.Suggestions.Add(new SpellSuggestion(suggestionText, 0.9, "Biến thể ưu tiên theo QĐ 1989"));
                        issues.Add(issue);
                    }
                }
            }

            return issues;
        }
    }
}
