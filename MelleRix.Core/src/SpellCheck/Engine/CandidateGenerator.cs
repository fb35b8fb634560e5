/*
 * Builds a list of correction candidates for one token, using the dictionary manager as the source
 * of rules and known words. A matching typo rule decides the result alone. Otherwise a
 * tone-placement repair is added if the repaired form is a known word. Then a length-based
 * candidate pool is scanned, and a word is kept if its toneless form (with đ folded to d) equals
 * the token's, or if it lies within a small Damerau-Levenshtein distance. The distance routine is
 * static and is also used by CandidateRanker to penalise candidates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MelleRix.Core.SpellCheck.Models;

namespace MelleRix.Core.SpellCheck.Engine
{
    public class CandidateGenerator
    {
        private readonly SpellDictionaryManager _dictManager;

        public CandidateGenerator(SpellDictionaryManager dictManager)
        {
            _dictManager = dictManager;
        }

        /// <summary>
        /// Convenience overload that cannot be cancelled; it forwards to the cancellable version
        /// with CancellationToken.None.
        /// </summary>
        public List<string> GenerateCandidates(string token, string prevWord = null, string nextWord = null)
        {
            return GenerateCandidates(token, prevWord, nextWord, CancellationToken.None);
        }

        public List<string> GenerateCandidates(string token, string prevWord, string nextWord, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the null/empty test, so a cancelled token throws even
            // for empty input.
            cancellationToken.ThrowIfCancellationRequested();

            // Case-insensitive set, so "Hà" and "hà" from different sources collapse into one
            // entry; the first spelling added is the one kept.
            var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null or empty input yields an empty list, not null.
            if (string.IsNullOrEmpty(token)) return new List<string>();

            // The token is normalized and trimmed before any lookup, so dictionary and rule keys
            // are matched against this cleaned form rather than the raw text.
            string cleanToken = Processing.VietnameseUnicodeNormalizer.NormalizeNfc(token).Trim();
            string lowerToken = cleanToken.ToLowerInvariant();

            // 1. Check typo rules directly
            if (_dictManager.TryGetTypoRule(cleanToken, out TypoMapEntry rule))
            {
                // Return rule suggestions has highest priority
                for (int i = 0; i < rule.suggestions.Count; i++)
                {
                    candidates.Add(rule.suggestions[i]);
                }
                // Returning here skips the tone repair and the pool scan, so a rule hit yields
                // only the rule's suggestions.
                return new List<string>(candidates);
            }

            // 2. Correct Tone Placement Generation
            if (!Validation.TonePlacementValidator.IsTonePlacedProperly(cleanToken, out string fixedToneWord))
            {
                // The repaired spelling is offered only when the dictionary knows it, so a repair
                // that produces a non-word adds nothing.
                if (_dictManager.ContainsWord(fixedToneWord))
                {
                    candidates.Add(fixedToneWord);
                }
            }

            // 3. Scan the candidate pool
            // Edit distance bound: 1 for length <= 3, 2 for length >= 4
            Validation.TonePlacementValidator.ExtractTone(lowerToken, out string tokenNoneTone, out _);
            // Folding đ to d on both sides lets a token typed without the stroke match a
            // dictionary word that has it.
            string tokenNoneToneClean = tokenNoneTone.Replace('đ', 'd');

            // The pool is requested by the lowercased token's length; which words it contains is
            // up to the dictionary manager.
            IEnumerable<string> pool = _dictManager.GetCandidatePool(lowerToken.Length);

            int iter = 0;
            foreach (string word in pool)
            {
                // The mask means cancellation is polled at iterations 0, 128, 256 and so on, which
                // keeps the check cheap inside a large pool.
                if ((iter++ & 127) == 0) cancellationToken.ThrowIfCancellationRequested();

                string lowerWord = word.ToLowerInvariant();

                Validation.TonePlacementValidator.ExtractTone(lowerWord, out string wordNoneTone, out _);
                string wordNoneToneClean = wordNoneTone.Replace('đ', 'd');

                // 4. Accent / Tone / Diacritics-Insensitive Equality Match
                if (tokenNoneToneClean.Equals(wordNoneToneClean, StringComparison.OrdinalIgnoreCase))
                {
                    // Found a word with exactly same root consonants and vowels, differing only in diacritics or tone placement!
                    candidates.Add(word);
                    // A word already accepted on its toneless form skips the distance computation.
                    continue;
                }

                // 5. Damerau-Levenshtein Distance match
                int dist = ComputeDamerauLevenshtein(lowerToken, lowerWord);

                // Distance is computed on the lowercased forms with diacritics intact, so each
                // differing diacritic counts as an edit. Distance 1 is accepted for any length.
                // Distance 2 is accepted only when the token has at least 4 characters: "toi"
                // keeps only distance-1 words, while "nguoi" also keeps distance-2 words.
                if (dist <= 1)
                {
                    candidates.Add(word);
                }
                else if (dist == 2 && lowerToken.Length >= 4)
                {
                    candidates.Add(word);
                }
            }

            return new List<string>(candidates);
        }

        // Optimized Damerau-Levenshtein Distance (O(m * n))
        public static int ComputeDamerauLevenshtein(string source, string target)
        {
            // Null counts as empty, so a null or empty side gives the other side's length, e.g.
            // ("", "abc") is 3. Characters are compared ordinally and case-sensitively, which is
            // why callers lowercase first.
            if (string.IsNullOrEmpty(source)) return string.IsNullOrEmpty(target) ? 0 : target.Length;
            if (string.IsNullOrEmpty(target)) return source.Length;

            int m = source.Length;
            int n = target.Length;

            // The full (m+1)×(n+1) table is kept because the transposition step reads two rows
            // back.
            int[,] dp = new int[m + 1, n + 1];

            for (int i = 0; i <= m; i++) dp[i, 0] = i;
            for (int j = 0; j <= n; j++) dp[0, j] = j;

            for (int i = 1; i <= m; i++)
            {
                for (int j = 1; j <= n; j++)
                {
                    int cost = source[i - 1] == target[j - 1] ? 0 : 1;

                    int min = Math.Min(
                        dp[i - 1, j] + 1,          // deletion
                        Math.Min(
                            dp[i, j - 1] + 1,      // insertion
                            dp[i - 1, j - 1] + cost // substitution
                        )
                    );

                    // Transposition
                    if (i > 1 && j > 1 && source[i - 1] == target[j - 2] && source[i - 2] == target[j - 1])
                    {
                        // An adjacent swap costs one edit from the cell two steps back, e.g. "ab"
                        // to "ba" gives dp[0,0]+1 = 1 instead of 2. A position can take part in
                        // only one such swap.
                        min = Math.Min(min, dp[i - 2, j - 2] + cost);
                    }

                    dp[i, j] = min;
                }
            }

            return dp[m, n];
        }
    }
}
