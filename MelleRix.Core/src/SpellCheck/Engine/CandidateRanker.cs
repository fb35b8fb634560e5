/*
 * Scores each candidate against the original token by adding fixed-weight signals, then returns at
 * most five SpellSuggestion objects ordered by score. The signals are membership in the token's
 * typo rule, a matching toneless form, the same tone at a different position, matching first and
 * last letters, the admin-legal flag, log-scaled word frequency, and bigram frequency with the
 * neighbouring words. Ten points are subtracted per edit of Damerau-Levenshtein distance. The
 * score is mapped to a confidence band, the reason text is whichever signal fired last, and each
 * suggestion is re-cased to follow the original token.
 */
using System;
using System.Collections.Generic;
using MelleRix.Core.SpellCheck.Models;

namespace MelleRix.Core.SpellCheck.Engine
{
    public class CandidateRanker
    {
        private readonly SpellDictionaryManager _dictManager;

        public CandidateRanker(SpellDictionaryManager dictManager)
        {
            _dictManager = dictManager;
        }

        public List<SpellSuggestion> RankCandidates(string originalToken, List<string> candidates, string prevWord = null, string nextWord = null)
        {
            List<SpellSuggestion> result = new List<SpellSuggestion>();
            // The numeric score is kept next to each suggestion only for sorting; the suggestion
            // itself receives a derived confidence band, not the score.
            List<KeyValuePair<double, SpellSuggestion>> scored = new List<KeyValuePair<double, SpellSuggestion>>();
            // Null or empty candidate lists return an empty list.
            if (candidates == null || candidates.Count == 0) return result;

            string cleanOriginal = Processing.VietnameseUnicodeNormalizer.NormalizeNfc(originalToken).Trim();
            string lowerOriginal = cleanOriginal.ToLowerInvariant();

            // The tone value and tone position of the original are kept for the tone-placement
            // signal inside the loop.
            int origTone = Validation.TonePlacementValidator.ExtractTone(lowerOriginal, out string origNormToneless, out int origTonePos);
            string origNormTonelessClean = origNormToneless.Replace('đ', 'd');

            // Check if original token has rule match
            bool hasRuleMatch = _dictManager.TryGetTypoRule(cleanOriginal, out TypoMapEntry rule);

            for (int i = 0; i < candidates.Count; i++)
            {
                string cand = candidates[i];
                string lowerCand = cand.ToLowerInvariant();

                double score = 0.0;
                // This default reason stays only if no later signal fires; each signal that fires
                // overwrites it, so a bigram match replaces a typo-rule reason.
                string reason = "Khoảng cách ký tự gần nhất";

                // Signal a: Typo rule match (Highest priority)
                if (hasRuleMatch && rule.suggestions != null && rule.suggestions.Contains(lowerCand))
                {
                    // List.Contains compares ordinally and case-sensitively against the lowercased
                    // candidate, so only rule suggestions stored in lowercase earn this bonus.
                    score += 100.0;
                    reason = "Quy tắc lỗi gõ phím chuẩn xác";
                }

                // Signal a2: Accent/Tone-less match
                int candTone = Validation.TonePlacementValidator.ExtractTone(lowerCand, out string candNormToneless, out int candTonePos);
                string candNormTonelessClean = candNormToneless.Replace('đ', 'd');
                if (origNormTonelessClean.Equals(candNormTonelessClean, StringComparison.OrdinalIgnoreCase))
                {
                    // Matching uses the đ-folded forms, so candidates differing only in tone,
                    // diacritics or the đ stroke all get the same +35.
                    score += 35.0;
                    reason = "Trùng gốc phụ âm/nguyên âm tiếng Việt";
                }

                // Signal a3: Tone placement correction
                if (origTone > 0 && origTone == candTone
                    && origTonePos != candTonePos
                    && string.Equals(origNormToneless, candNormToneless, StringComparison.Ordinal))
                {
                    // The unfolded toneless forms are compared here, and both tones must be the
                    // same non-zero value at different positions. Such a candidate also passes the
                    // +35 check, so a pure tone-misplacement gets 75 before the other signals.
                    score += 40.0;
                    reason = "Sai vị trí đặt dấu thanh";
                }

                // Signal b: Prefix/Suffix match
                if (lowerOriginal.Length > 0 && lowerCand.Length > 0)
                {
                    if (lowerOriginal[0] == lowerCand[0]) score += 5.0;
                    // Matching first and last characters add 5 each, compared case-sensitively on
                    // lowercased text.
                    if (lowerOriginal[lowerOriginal.Length - 1] == lowerCand[lowerCand.Length - 1]) score += 5.0;
                }

                // Signal c: Corpus frequency and legal terms
                if (_dictManager.IsAdminLegal(lowerCand))
                {
                    score += 15.0;
                }

                int freq = _dictManager.GetWordFrequency(lowerCand);
                if (freq > 0)
                {
                    // Frequency adds 5·log10(freq+1), capped at 20: a frequency of 9 adds 5, and
                    // 9999 or more adds the full 20.
                    score += Math.Min(20.0, Math.Log10(freq + 1) * 5.0);
                }

                // Signal d: Contextual Bi-gram (Word Sense Disambiguation)
                if (!string.IsNullOrEmpty(prevWord))
                {
                    int biFreq = _dictManager.GetBigramFrequency(prevWord, lowerCand);
                    if (biFreq > 0)
                    {
                        // A bigram hit adds 10 + 10·log10(biFreq+1), capped at 30: biFreq 9 adds
                        // 20, and 99 or more adds 30. prevWord is passed as given, not lowercased.
                        score += Math.Min(30.0, 10.0 + Math.Log10(biFreq + 1) * 10.0);
                        reason = "Phù hợp với ngữ cảnh từ liền trước";
                    }
                }
                if (!string.IsNullOrEmpty(nextWord))
                {
                    int biFreq = _dictManager.GetBigramFrequency(lowerCand, nextWord);
                    if (biFreq > 0)
                    {
                        // The next-word bigram is scored independently, so both neighbours
                        // together can add up to 60.
                        score += Math.Min(30.0, 10.0 + Math.Log10(biFreq + 1) * 10.0);
                        reason = "Phù hợp với ngữ cảnh từ liền sau";
                    }
                }

                // Signal e: Penalty for edit distance
                int dist = CandidateGenerator.ComputeDamerauLevenshtein(lowerOriginal, lowerCand);
                // Example: a typo-rule hit with matching first and last letters at distance 1
                // scores 100 + 5 + 5 − 10 = 100.
                score -= dist * 10.0;

                // Case is restored before sorting, so the tie-break compares re-cased text.
                string matchedCand = MatchCase(originalToken, cand);

                // Confidence mapping based on match score thresholds
                double confidence = 0.6;
                // Bands run from score 90 and up (1.0) down to 20 and up (0.75); anything lower,
                // including negative scores, gets 0.6.
                if (score >= 90.0) confidence = 1.0;
                else if (score >= 60.0) confidence = 0.95;
                else if (score >= 40.0) confidence = 0.85;
                else if (score >= 20.0) confidence = 0.75;

                scored.Add(new KeyValuePair<double, SpellSuggestion>(score,
                    new SpellSuggestion(matchedCand, confidence, reason)));
            }

            // Sort descending by score, then by text
            scored.Sort((a, b) =>
            {
                // Higher scores come first; equal scores are ordered by text ascending, ignoring
                // case.
                int cmp = b.Key.CompareTo(a.Key);
                if (cmp == 0)
                {
                    return StringComparer.OrdinalIgnoreCase.Compare(a.Value.Text, b.Value.Text);
                }
                return cmp;
            });

            // Return top 5 suggestions
            for (int i = 0; i < scored.Count && i < 5; i++)
            {
                // Only the first five scored entries are returned, or fewer when there are fewer
                // candidates.
                result.Add(scored[i].Value);
            }

            return result;
        }

        /// <summary>
        /// The whole target is uppercased when every letter of the original is uppercase and the
        /// original is longer than one character. A capitalized original uppercases only the
        /// target's first character and leaves the rest as it is. Any other original lowercases the
        /// whole target. An original with no letters, such as "12", counts as all-uppercase.
        /// </summary>
        private static string MatchCase(string original, string target)
        {
            if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(target)) return target;

            bool isAllUpper = true;
            for (int i = 0; i < original.Length; i++)
            {
                if (char.IsLetter(original[i]) && !char.IsUpper(original[i]))
                {
                    isAllUpper = false;
                    break;
                }
            }

            // A single uppercase letter like "A" falls through to the first-letter branch instead
            // of uppercasing the whole target.
            if (isAllUpper && original.Length > 1)
            {
                return target.ToUpperInvariant();
            }

            if (char.IsUpper(original[0]))
            {
                return char.ToUpperInvariant(target[0]) + target.Substring(1);
            }

            return target.ToLowerInvariant();
        }
    }
}
