/*
 * Finds ranges of text that are to be kept as they are, so that later steps treat each range as
 * one unit. FindProtectedSpans makes three passes in a fixed order. First come short quoted terms
 * that nearby Vietnamese naming or explaining words mark as mentions, then the fixed official
 * phrases, then regexes for document numbers, dates, numbers, emails, URLs and designators. Every
 * candidate goes through AddNonOverlappingSpan, which keeps the list disjoint, and the result is
 * sorted by start. The constructor loads the defaults, and phrases added later through AddPhrase
 * are included in every later search.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelleRix.Core.SpellCheck.Processing
{
    public class ProtectedPatternMatcher
    {
        /// <summary>
        /// Every regex built through BoundedRegex gets this limit. A match that runs past it throws
        /// RegexMatchTimeoutException out of FindProtectedSpans, so a call cannot run on without
        /// end.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
        private readonly List<Regex> _patternRegexes;
        private readonly List<string> _protectedPhrases;
        private static Regex BoundedRegex(string pattern, RegexOptions options)
        {
            return new Regex(pattern, options, RegexTimeout);
        }

        /// <summary>
        /// Matches 1 to 100 characters in curly double, curly single or straight single quotes,
        /// with no line break inside. The quote characters are part of the match.
        /// </summary>
        private static readonly Regex QuotedText = BoundedRegex(
            "“[^”\\r\\n]{1,100}”|‘[^’\\r\\n]{1,100}’|'[^'\\r\\n]{1,100}'",
            RegexOptions.Compiled);

        /// <summary>
        /// Anchored with $ so that it is tested against the text just before a quote. One of the
        /// listed naming words must end that text, allowing only whitespace and an optional ASCII
        /// or full-width colon after it. It must also start the text or follow whitespace, a comma,
        /// a colon or a semicolon.
        /// </summary>
        private static readonly Regex MetaMentionBefore = BoundedRegex(
            @"(?:^|[\s,:;])(?:cụm\s+từ|từ|ví\s+dụ|cách\s+viết|thuật\s+ngữ|tên\s+gọi|tên\s+sản\s+phẩm|thương\s+hiệu|nhan\s+đề|tiêu\s+đề)\s*[:：]?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Anchored at the start of the text just after a quote. It needs one of the linking words,
        /// an optional "một", and then one of the listed explanation words.
        /// </summary>
        private static readonly Regex MetaMentionAfter = BoundedRegex(
            @"^\s*(?:là|được|chỉ\s+là)\s+(?:một\s+)?(?:lỗi|cách\s+viết\s+sai|ví\s+dụ|nêu|trích|giữ\s+nguyên|nhan\s+đề|tên\s+sản\s+phẩm|tên\s+thương\s+hiệu)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public ProtectedPatternMatcher()
        {
            _patternRegexes = new List<Regex>();
            _protectedPhrases = new List<string>();

            InitializeDefaultPatterns();
        }

        /// <summary>
        /// Patterns and phrases are tried in list order. AddNonOverlappingSpan keeps the earlier of
        /// two overlapping spans of equal width, so moving an entry can change which one wins.
        /// </summary>
        private void InitializeDefaultPatterns()
        {
            // 1. Document numbers: e.g., 123/2024/QĐ-UBND, 01-VB/BNV, 123/UBND
            _patternRegexes.Add(BoundedRegex(@"\b\d{1,5}/\d{4}/[A-ZĐa-zđ0-9.-]+\b", RegexOptions.Compiled));
            // Also matches the first part of a longer number. For "123/2024/QĐ-UBND", the pattern
            // above gives the full 16 characters and this one gives "123/2024" (8 characters),
            // which loses because it is narrower.
            _patternRegexes.Add(BoundedRegex(@"\b\d{1,5}/[A-ZĐa-zđ0-9.-]+\b", RegexOptions.Compiled));
            // For example, "01-VB/BNV" matches as a whole.
            _patternRegexes.Add(BoundedRegex(@"\b\d{1,5}-[A-ZĐa-zđ0-9.-]+/[A-ZĐa-zđ0-9.-]+\b", RegexOptions.Compiled));
            // Document numbers whose digits are left blank: "Số: ……/QĐ-UBND".
            _patternRegexes.Add(BoundedRegex(@"(?:Số\s*:\s*[0-9.…—_]*|[0-9.…—_]+)/[A-ZĐa-zđ0-9.-]+\b", RegexOptions.Compiled));

            // 2. Hyphenated abbreviations and legal codes: QĐ-UBND
            _patternRegexes.Add(BoundedRegex(@"\b[A-ZĐ]{2,}(?:-[A-ZĐ]{2,})+\b", RegexOptions.Compiled));

            // 3. Dates (e.g., 01-01-2024, 20/11/2023)
            _patternRegexes.Add(BoundedRegex(@"\b\d{1,2}[-/]\d{1,2}[-/]\d{4}\b", RegexOptions.Compiled));
            // The inline (?i) makes this spelled-out date form case-insensitive, since no
            // IgnoreCase option is passed.
            _patternRegexes.Add(BoundedRegex(@"(?i)ngày\s+\d{1,2}\s+tháng\s+\d{1,2}\s+năm\s+\d{4}\b", RegexOptions.Compiled));

            // 4. Numbers with thousand separators: 1 000, 123 456
            _patternRegexes.Add(BoundedRegex(@"\b\d{1,3}(?:\s\d{3})+\b", RegexOptions.Compiled));
            // Digit groups joined by one comma, such as "3,5", become a single span. The pattern
            // above joins groups of three separated by one whitespace character.
            _patternRegexes.Add(BoundedRegex(@"\b\d+,\d+\b", RegexOptions.Compiled));

            // 5. Email addresses
            _patternRegexes.Add(BoundedRegex(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled));

            // 6. URLs
            _patternRegexes.Add(BoundedRegex(@"\bhttps?://[^\s/$.?#].[^\s]*\b", RegexOptions.Compiled));

            // 7. Military and administrative designators: K33, K401, H23, F302, BĐ3
            _patternRegexes.Add(BoundedRegex(@"\b[A-ZĐ]{1,4}\d{1,5}[A-ZĐ0-9]*\b", RegexOptions.Compiled));

            // 8. Official terminology and proper agencies
            _protectedPhrases.Add("Cộng hòa xã hội chủ nghĩa Việt Nam");
            // Phrases are searched with OrdinalIgnoreCase, so an entry written in capitals, like
            // the next one, still matches any casing in the text.
            _protectedPhrases.Add("Độc lập - Tự do - Hạnh phúc");
            _protectedPhrases.Add("ĐẢNG CỘNG SẢN VIỆT NAM");
            _protectedPhrases.Add("Quân đội nhân dân Việt Nam");
            _protectedPhrases.Add("Quân ủy Trung ương");
            _protectedPhrases.Add("Bộ Tổng Tham mưu");
            _protectedPhrases.Add("Tổng cục Chính trị");
            _protectedPhrases.Add("Bộ CHQS");
            _protectedPhrases.Add("Bộ Chỉ huy Quân sự");
            _protectedPhrases.Add("Ban CHQS");
            _protectedPhrases.Add("Ban Chỉ huy Quân sự");
            _protectedPhrases.Add("Sẵn sàng chiến đấu");
            _protectedPhrases.Add("Bộ Tư lệnh");

            _protectedPhrases.Add("Ủy ban nhân dân");
            _protectedPhrases.Add("Hội đồng nhân dân");
            _protectedPhrases.Add("Thủ tướng Chính phủ");
            _protectedPhrases.Add("Thủ đô Hà Nội");
            _protectedPhrases.Add("Thành phố Hồ Chí Minh");
            _protectedPhrases.Add("Bộ Giáo dục và Đào tạo");
            _protectedPhrases.Add("Bộ Quốc phòng");
            _protectedPhrases.Add("Bộ Tư pháp");
            _protectedPhrases.Add("Bộ Nội vụ");
            _protectedPhrases.Add("Văn phòng Trung ương Đảng");
            _protectedPhrases.Add("Ủy ban Kiểm tra Trung ương");
        }

        /// <summary>
        /// Skips null, empty and exact duplicates. Contains is case-sensitive, so a phrase that
        /// differs only in case is stored again. Its matches then tie in width with the first
        /// copy's matches and are dropped.
        /// </summary>
        public void AddPhrase(string phrase)
        {
            if (!string.IsNullOrEmpty(phrase) && !_protectedPhrases.Contains(phrase))
            {
                _protectedPhrases.Add(phrase);
            }
        }

        /// <summary>
        /// Returns an empty list for null or empty text. The quote pass runs first, so a quoted
        /// mention beats a phrase or pattern match of the same width that overlaps it.
        /// </summary>
        public List<ProtectedSpan> FindProtectedSpans(string text)
        {
            var spans = new List<ProtectedSpan>();
            if (string.IsNullOrEmpty(text))
                return spans;

            // Metalinguistic quotation: short quoted terms preceded by naming/example words
            // or followed by explanatory wording are kept as they are.
            foreach (Match quote in QuotedText.Matches(text))
            {
                // Removes the one-character quotes at each end.
                var quoted = quote.Value.Substring(1, quote.Value.Length - 2);
                // Only short mentions qualify. Inner text over 35 characters, or with sentence
                // punctuation, or with more than four words is skipped. For example, an inner text
                // of 8 characters and 2 words goes on to the context check.
                if (quoted.Length > 35 || quoted.IndexOfAny(new[] { '.', '?', '!', ';', ':' }) >= 0 ||
                    quoted.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length > 4)
                    continue;
                // Looks at up to 48 characters before the quote and 64 after it. Math.Max and
                // Math.Min keep both Substring calls inside the text near its ends.
                int before = Math.Max(0, quote.Index - 48);
                var prefix = text.Substring(before, quote.Index - before);
                int after = quote.Index + quote.Length;
                var suffix = text.Substring(after, Math.Min(64, text.Length - after));
                if (MetaMentionBefore.IsMatch(prefix) || MetaMentionAfter.IsMatch(suffix))
                    AddNonOverlappingSpan(spans, new ProtectedSpan(quote.Index, after, "QuotedExample", quote.Value));
            }

            // 1. Case-insensitive search of protected phrases
            for (int p = 0; p < _protectedPhrases.Count; p++)
            {
                var phrase = _protectedPhrases[p];
                int startIndex = 0;
                // The search resumes at the end of each hit, so matches of one phrase are found
                // left to right and never overlap one another.
                while ((startIndex = text.IndexOf(phrase, startIndex, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    int end = startIndex + phrase.Length;
                    // The span text is copied from the input, keeping its casing. The phrase
                    // length is used because the case-insensitive ordinal comparison matches the
                    // same number of characters.
                    AddNonOverlappingSpan(spans, new ProtectedSpan(startIndex, end, "ProtectedPhrase", text.Substring(startIndex, phrase.Length)));
                    startIndex = end;
                }
            }

            // 2. Regex patterns
            for (int p = 0; p < _patternRegexes.Count; p++)
            {
                var regex = _patternRegexes[p];
                var matches = regex.Matches(text);
                foreach (Match match in matches)
                {
                    // Matches from one regex never overlap each other, but they compete with every
                    // span already kept.
                    AddNonOverlappingSpan(spans, new ProtectedSpan(match.Index, match.Index + match.Length, "ProtectedPattern", match.Value));
                }
            }

            // Sort by start index
            spans.Sort((a, b) => a.Start.CompareTo(b.Start));
            // Sorted by Start, because Tokenize walks the spans with a single forward index.
            return spans;
        }

        /// <summary>
        /// Keeps spans disjoint: every overlapping span is compared, and a wide candidate replaces
        /// all of them together.
        /// </summary>
        private static void AddNonOverlappingSpan(List<ProtectedSpan> spans, ProtectedSpan candidate)
        {
            // An overlapping candidate replaces the spans it overlaps only when it is wider than each.
            var overlapping = new List<int>();
            // Spans that only touch do not overlap. For example, with an existing span [5,10), a
            // candidate [3,12) of width 9 replaces it, while [8,11) of width 3 is dropped. [10,14)
            // does not touch it at all.
            for (int i = 0; i < spans.Count; i++)
            {
                var existing = spans[i];
                if (candidate.Start >= existing.End || candidate.End <= existing.Start) continue;
                // A tie keeps the existing span, and a single span that is as wide or wider
                // rejects the candidate even if it would beat the others.
                if (candidate.End - candidate.Start <= existing.End - existing.Start)
                    return;
                overlapping.Add(i);
            }
            // Removes from the highest index down, so the indices still to be removed stay valid.
            for (int k = overlapping.Count - 1; k >= 0; k--)
                spans.RemoveAt(overlapping[k]);
            spans.Add(candidate);
        }
    }
}
