/*
 * Checks whether one word has the shape of a Vietnamese syllable. The word is lowercased and split
 * into an initial consonant (onset), a vowel nucleus and a final consonant (coda). Validate
 * returns ForeignOrUnknown if f, j, w or z appears. It returns InvalidSyllable for empty input,
 * for a word with no vowel, or when the part between onset and coda is not 1 to 3 vowels, and
 * ValidSyllable otherwise. Only these shapes are tested, not which onsets, nuclei and codas may go
 * together.
 */
using System;
using System.Collections.Generic;
using MelleRix.Core.SpellCheck.Models;

namespace MelleRix.Core.SpellCheck.Validation
{
    public static class SyllableValidator
    {
        /// <summary>
        /// Base vowels with each tone mark, in lowercase only, so every test runs on the lowercased
        /// word.
        /// </summary>
        private static readonly HashSet<char> Vowels = new HashSet<char>("aàáảãạăằắẳẵặâầấẩẫậeèéẻẽẹêềếểễệiìíỉĩịoòóỏõọôồốổỗộơờớởỡợuùúủũụưừứửữựyỳýỷỹỵ");

        // Valid Vietnamese onsets (initial consonants) - longest first
        private static readonly string[] ValidOnsets = new string[] 
        {
            "ngh", "ng", "nh", "ch", "gh", "gi", "kh", "ph", "qu", "th", "tr", 
            "b", "c", "d", "đ", "g", "h", "k", "l", "m", "n", "p", "r", "s", "t", "v", "x", ""
        };

        // Valid Vietnamese codas (final consonants)
        private static readonly string[] ValidCodas = new string[]
        {
            "ng", "nh", "ch", "c", "m", "n", "p", "t", ""
        };

        public static SyllableValidationResult Validate(string word)
        {
            if (string.IsNullOrEmpty(word)) return SyllableValidationResult.InvalidSyllable;

            string lower = word.ToLowerInvariant();
            
            // 1. Check for foreign/detached letters: f, j, w, z
            foreach (char c in lower)
            {
                if (c == 'f' || c == 'j' || c == 'w' || c == 'z')
                {
                    return SyllableValidationResult.ForeignOrUnknown;
                }
            }

            // 2. Must contain at least one vowel
            bool hasVowel = false;
            foreach (char c in lower)
            {
                if (Vowels.Contains(c))
                {
                    hasVowel = true;
                    break;
                }
            }
            if (!hasVowel) return SyllableValidationResult.InvalidSyllable;

            // 3. Parse onset
            string onset = null;
            // Onsets are tried in array order, where a longer form comes before its prefix, and
            // the first one that leaves a vowel after it is taken. For example, "gì" takes "gi",
            // while "gi" alone falls through to "g", leaving "i" as the nucleus.
            foreach (var on in ValidOnsets)
            {
                if (on.Length > 0 && lower.StartsWith(on, StringComparison.Ordinal))
                {
                    // Make sure onset is followed by at least one vowel
                    string remaining = lower.Substring(on.Length);
                    bool remainingHasVowel = false;
                    foreach (char c in remaining)
                    {
                        if (Vowels.Contains(c))
                        {
                            remainingHasVowel = true;
                            break;
                        }
                    }

                    if (remainingHasVowel)
                    {
                        onset = on;
                        break;
                    }
                }
            }

            // Empty onset is allowed
            if (onset == null)
            {
                onset = "";
            }

            // When no onset matched, the whole word goes on to coda parsing.
            string rest = lower.Substring(onset.Length);

            // 4. Parse coda
            string coda = "";
            // Two-letter codas come before "c" and "n". For example, "nhanh" gives onset "nh",
            // rest "anh", coda "nh" and nucleus "a".
            foreach (var cd in ValidCodas)
            {
                if (cd.Length > 0 && rest.EndsWith(cd, StringComparison.Ordinal))
                {
                    coda = cd;
                    break;
                }
            }

            string nucleus = coda.Length > 0 ? rest.Substring(0, rest.Length - coda.Length) : rest;
            // For example, "người" gives onset "ng" and nucleus "ười" with no coda, since "i" is
            // not a coda. That is 3 characters, so it is accepted.
            if (nucleus.Length == 0 || nucleus.Length > 3) return SyllableValidationResult.InvalidSyllable;

            // Ensure nucleus contains only vowels
            foreach (char c in nucleus)
            {
                // A consonant left in the middle, as in "bxa" with nucleus "xa", makes the
                // syllable invalid.
                if (!Vowels.Contains(c))
                {
                    return SyllableValidationResult.InvalidSyllable;
                }
            }

            return SyllableValidationResult.ValidSyllable;
        }
    }
}
