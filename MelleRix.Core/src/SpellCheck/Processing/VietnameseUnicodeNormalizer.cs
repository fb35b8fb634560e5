/*
 * Prepares Vietnamese text for spell checking by converting it to Unicode composed form (NFC)
 * while recording, for each normalized character, the span of the original text it came from.
 * NormalizeWithMapping builds that record, and ToOriginalStart and ToOriginalEnd use it to turn a
 * start index and an exclusive end index found in normalized text back into original offsets.
 * Separate helpers return plain NFC, turn curly single quotes into apostrophes, and give the other
 * accepted tone-mark placement of a word, such as hòa for hoà.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MelleRix.Core.SpellCheck.Processing
{
    /// <summary>
    /// Index mapping from the NFC-normalized form of a string back to the original string,
    /// computed per text element so that original offsets can be recovered.
    /// </summary>
    public class NormalizedMapping
    {
        /// <summary>
        /// Original start of the text element behind each normalized character, plus one trailing
        /// entry equal to the original length.
        /// </summary>
        private readonly int[] _normToOrigStart;
        private readonly int[] _normToOrigEnd;

        public string OriginalText { get; private set; }
        public string NormalizedText { get; private set; }

        public NormalizedMapping(string originalText, string normalizedText, int[] normToOrigStart, int[] normToOrigEnd)
        {
            OriginalText = originalText ?? string.Empty;
            NormalizedText = normalizedText ?? string.Empty;
            _normToOrigStart = normToOrigStart;
            _normToOrigEnd = normToOrigEnd;
        }

        /// <summary>
        /// With no map the index is returned unchanged; out-of-range values clamp to 0 or to the
        /// original length.
        /// </summary>
        public int ToOriginalStart(int normIndex)
        {
            if (_normToOrigStart == null || _normToOrigStart.Length == 0) return normIndex;
            if (normIndex < 0) return 0;
            if (normIndex >= _normToOrigStart.Length) return OriginalText.Length;
            return _normToOrigStart[normIndex];
        }

        /// <summary>
        /// normIndex is an exclusive end, so the entry of the character before it is read. With "a"
        /// plus a combining grave (two original chars) normalized to one "à", ToOriginalEnd(1)
        /// reads entry 0 and gives 2, covering both original chars.
        /// </summary>
        public int ToOriginalEnd(int normIndex)
        {
            if (_normToOrigEnd == null || _normToOrigEnd.Length == 0) return normIndex;
            if (normIndex <= 0) return 0;
            if (normIndex >= _normToOrigEnd.Length) return OriginalText.Length;
            return _normToOrigEnd[normIndex - 1];
        }
    }

    public static class VietnameseUnicodeNormalizer
    {
        /// <summary>
        /// Tone swap mapping for Vietnamese alternative placements:
        /// - oà (open syllable) and òa (closed syllable)
        /// - uỳ (open syllable) and ùy (closed syllable)
        /// - etc.
        /// </summary>
        private static readonly Dictionary<string, string> ToneVariantMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "úy", "uý" }, { "uý", "úy" },
            { "ùy", "uỳ" }, { "uỳ", "ùy" },
            { "ủy", "uỷ" }, { "uỷ", "ủy" },
            { "ũy", "uỹ" }, { "uỹ", "ũy" },
            { "ụy", "uỵ" }, { "uỵ", "ụy" },
            { "óa", "oá" }, { "oá", "óa" },
            { "òa", "oà" }, { "oà", "òa" },
            { "ỏa", "oả" }, { "oả", "ỏa" },
            { "õa", "oã" }, { "oã", "õa" },
            { "ọa", "oạ" }, { "oạ", "ọa" },
            { "óe", "oé" }, { "oé", "óe" },
            { "òe", "oè" }, { "oè", "òe" },
            { "ỏe", "oẻ" }, { "oẻ", "ỏe" },
            { "õe", "oẽ" }, { "oẽ", "õe" },
            { "ọe", "oẹ" }, { "oẹ", "ọe" }
        };

        public static NormalizedMapping NormalizeWithMapping(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new NormalizedMapping(string.Empty, string.Empty, new int[0], new int[0]);
            }

            // Fast-path: no transformation needed
            if (text.IsNormalized(NormalizationForm.FormC))
            {
                // Already-NFC text gets maps of length len+1, e.g. "abc" gives starts 0,1,2,3 and ends 1,2,3,3.
                int len = text.Length;
                int[] identity = new int[len + 1];
                int[] revIdentity = new int[len + 1];
                for (int i = 0; i <= len; i++)
                {
                    identity[i] = i;
                    revIdentity[i] = Math.Min(i + 1, len);
                }
                return new NormalizedMapping(text, text, identity, revIdentity);
            }

            // Each text element (grapheme cluster) is normalized on its own, so every normalized
            // character belongs to exactly one original element even when composition shortens it.
            var geEnumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
            var normBuilder = new StringBuilder();
            var normToOrigStart = new List<int>();
            var normToOrigEnd = new List<int>();

            while (geEnumerator.MoveNext())
            {
                string element = geEnumerator.GetTextElement();
                int origGeStart = geEnumerator.ElementIndex;
                int origGeEnd = origGeStart + element.Length;

                string normalizedElem = element.Normalize(NormalizationForm.FormC);
                // Every character from one element gets that element's whole original range, so a
                // span edge inside an element widens to the element's boundaries.
                for (int ni = 0; ni < normalizedElem.Length; ni++)
                {
                    normToOrigStart.Add(origGeStart);
                    normToOrigEnd.Add(origGeEnd);
                }
                normBuilder.Append(normalizedElem);
            }

            string normalizedText = normBuilder.ToString();
            // This extra entry makes ToOriginalStart(normalizedText.Length) return the original
            // length.
            normToOrigStart.Add(text.Length);
            normToOrigEnd.Add(text.Length);

            return new NormalizedMapping(text, normalizedText, normToOrigStart.ToArray(), normToOrigEnd.ToArray());
        }

        public static string NormalizeNfc(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Normalize(NormalizationForm.FormC);
        }

        public static string NormalizeQuotes(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Replace('’', '\'').Replace('‘', '\'');
        }

        /// <summary>
        /// Lowercases the word, looks at the first occurrence of each ToneVariantMap key, and
        /// replaces the first key found that is not preceded by 'q'; returns null if none applies.
        /// Example: "Hoà" becomes "hoà", key "oà" at index 1 becomes "òa", and case restoration
        /// gives "Hòa".
        /// </summary>
        public static string GetAlternativeTonePlacement(string word)
        {
            if (string.IsNullOrEmpty(word)) return null;
            string lower = word.ToLowerInvariant();

            foreach (var kvp in ToneVariantMap)
            {
                int idx = lower.IndexOf(kvp.Key, StringComparison.Ordinal);
                // In words like "quý" the u belongs to qu, so the pair is skipped and the next
                // pair is tried.
                if (idx > 0 && lower[idx - 1] == 'q') continue;

                if (idx >= 0)
                {
                    string replaced = lower.Substring(0, idx) + kvp.Value + lower.Substring(idx + kvp.Key.Length);
                    // Restore first char capitalization or ALL CAPS style
                    if (char.IsUpper(word[0]))
                    {
                        // Two leading capitals are taken as all caps; a capital first letter alone
                        // restores only that letter, and any other mixed casing is lost.
                        if (word.Length > 1 && char.IsUpper(word[1]))
                        {
                            return replaced.ToUpperInvariant();
                        }
                        return char.ToUpperInvariant(replaced[0]) + (replaced.Length > 1 ? replaced.Substring(1) : string.Empty);
                    }
                    return replaced;
                }
            }
            return null;
        }
    }
}
