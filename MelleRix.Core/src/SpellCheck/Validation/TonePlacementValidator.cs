/*
 * Checks and corrects which vowel of a Vietnamese word carries the tone mark. A static constructor
 * builds ToneMap, from each lowercase vowel to its base vowel and tone number 0 to 5, and
 * ReverseToneMap for the opposite lookup. ExtractTone strips the marks to a base word and reports
 * one tone and its position. ApplyTone puts a tone on a chosen vowel. IsTonePlacedProperly counts
 * the vowel positions, picks the position the mark belongs at and, if it differs, rebuilds the
 * word with ApplyTone.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MelleRix.Core.SpellCheck.Validation
{
    public static class TonePlacementValidator
    {
        // Maps each vowel variation with tone mark to its base vowel and tone index (0 for no mark, 1 for huyền, 2 for sắc, 3 for hỏi, 4 for ngã, 5 for nặng)
        private static readonly Dictionary<char, KeyValuePair<char, int>> ToneMap;
        /// <summary>
        /// Keyed by base vowel, an underscore and the tone number, so "a_2" gives 'á'.
        /// </summary>
        private static readonly Dictionary<string, char> ReverseToneMap;

        static TonePlacementValidator()
        {
            ToneMap = new Dictionary<char, KeyValuePair<char, int>>();
            ReverseToneMap = new Dictionary<string, char>();

            RegisterVowelGroup('a', "aàáảãạ");
            RegisterVowelGroup('ă', "ăằắẳẵặ");
            RegisterVowelGroup('â', "âầấẩẫậ");
            RegisterVowelGroup('e', "eèéẻẽẹ");
            RegisterVowelGroup('ê', "êềếểễệ");
            RegisterVowelGroup('i', "iìíỉĩị");
            RegisterVowelGroup('o', "oòóỏõọ");
            RegisterVowelGroup('ô', "ôồốổỗộ");
            RegisterVowelGroup('ơ', "ơờớởỡợ");
            RegisterVowelGroup('u', "uùúủũụ");
            RegisterVowelGroup('ư', "ưừứửữự");
            RegisterVowelGroup('y', "yỳýỷỹỵ");
        }

        /// <summary>
        /// The index in the group string is the tone number, so each group lists the plain vowel,
        /// then huyền, sắc, hỏi, ngã and nặng. For example, 'ặ' is at index 5 of "ăằắẳẵặ", giving
        /// ('ă', 5).
        /// </summary>
        private static void RegisterVowelGroup(char baseChar, string group)
        {
            for (int i = 0; i < group.Length; i++)
            {
                char c = group[i];
                ToneMap[c] = new KeyValuePair<char, int>(baseChar, i);
                ReverseToneMap[$"{baseChar}_{i}"] = c;
            }
        }

        /// <summary>
        /// word must not be null. When several vowels carry marks, the last one sets tone and
        /// tonePos, but every mark is stripped. The base word has the same length as word, so
        /// positions match.
        /// </summary>
        public static int ExtractTone(string word, out string baseWord, out int tonePos)
        {
            tonePos = -1;
            int tone = 0;
            var baseWordBuilder = new StringBuilder();

            for (int i = 0; i < word.Length; i++)
            {
                char c = word[i];
                char lowerC = char.ToLowerInvariant(c);
                if (ToneMap.TryGetValue(lowerC, out var val))
                {
                    if (val.Value > 0)
                    {
                        tone = val.Value;
                        tonePos = i;
                    }
                    // Uppercase input is looked up in lowercase and its case restored. Characters
                    // outside the map, such as 'đ', are copied as they are.
                    baseWordBuilder.Append(char.IsUpper(c) ? char.ToUpperInvariant(val.Key) : val.Key);
                }
                else
                {
                    baseWordBuilder.Append(c);
                }
            }

            baseWord = baseWordBuilder.ToString();
            return tone;
        }

        public static string ApplyTone(string baseWord, int tone, int vowelIndex)
        {
            // Returns baseWord unchanged for a tone of 0 or less, an index out of range, or a
            // character at that index that is not a vowel, since the reverse lookup then fails.
            if (tone <= 0 || vowelIndex < 0 || vowelIndex >= baseWord.Length)
                return baseWord;

            char vowel = baseWord[vowelIndex];
            char lowerVowel = char.ToLowerInvariant(vowel);
            
            if (ReverseToneMap.TryGetValue($"{lowerVowel}_{tone}", out char tonedChar))
            {
                var result = new StringBuilder(baseWord);
                result[vowelIndex] = char.IsUpper(vowel) ? char.ToUpperInvariant(tonedChar) : tonedChar;
                return result.ToString();
            }

            return baseWord;
        }

        public static bool IsTonePlacedProperly(string word, out string correctedWord)
        {
            correctedWord = word;
            // correctedWord stays equal to word on every return of true.
            if (string.IsNullOrEmpty(word)) return true;

            string baseWord;
            int tonePos;
            int tone = ExtractTone(word, out baseWord, out tonePos);

            if (tone == 0 || tonePos == -1) return true;

            // Collects every vowel position in the base word, including i, u and y used as glides.
            var vowels = new List<int>();
            for (int i = 0; i < baseWord.Length; i++)
            {
                char lower = char.ToLowerInvariant(baseWord[i]);
                if (ToneMap.ContainsKey(lower))
                {
                    vowels.Add(i);
                }
            }

            // In the onsets "gi" and "qu" the i/u belongs to the consonant, not to the vowel nucleus
            if (vowels.Count > 1 && vowels[0] == 1)
            {
                // For example, "quả" has vowels at 1 and 2, so the 1 is dropped and the single
                // vowel left passes. "giữa" keeps positions 2 and 3.
                string onset = baseWord.Substring(0, 2).ToLowerInvariant();
                if (onset == "gi" || onset == "qu") vowels.RemoveAt(0);
            }

            // A single vowel can carry the mark only where it already is.
            if (vowels.Count <= 1) return true;

            int endIndex = vowels[vowels.Count - 1];
            // Any character after the last vowel counts as a final consonant. For example, base
            // "toan" has its last vowel at 2 of 4, so this is true.
            bool hasFinalConsonant = endIndex < baseWord.Length - 1;

            int correctPos = tonePos;
            // For example, "muá" gives base "mua" with vowels [1,2] and no final consonant. The
            // pair u,a sets correctPos to 1 while tonePos is 2, so the result is "múa".
            if (vowels.Count == 2)
            {
                char v1 = char.ToLowerInvariant(baseWord[vowels[0]]);
                char v2 = char.ToLowerInvariant(baseWord[vowels[1]]);

                if (hasFinalConsonant)
                {
                    correctPos = vowels[1];
                }
                else
                {
                    // ia, ua, ưa
                    if ((v1 == 'i' && v2 == 'a') || (v1 == 'u' && v2 == 'a') || (v1 == 'ư' && v2 == 'a'))
                    {
                        correctPos = vowels[0];
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            else if (vowels.Count == 3)
            {
                // Three open vowels put the mark on the middle one, as in "người" with u,ơ,i → ơ;
                // with a final consonant it goes on the last, as in "uyên" → ê.
                correctPos = hasFinalConsonant ? vowels[2] : vowels[1];
            }

            // With four or more vowels, correctPos keeps tonePos, so such words always pass. A
            // correction starts from the unmarked base word, so any earlier extra marks are lost.
            if (tonePos != correctPos)
            {
                correctedWord = ApplyTone(baseWord, tone, correctPos);
                return false;
            }

            return true;
        }
    }
}
