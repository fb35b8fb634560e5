/*
 * Runs Vietnamese spell checking on paragraph text and returns issues positioned in the caller's
 * original string. Each paragraph is normalized to NFC with an offset map, tokenized, and then
 * passed through checkers in a fixed order: context confusion, a per-word dictionary pass with
 * compound splitting and ranked suggestions, then real-word, capitalization, abbreviation, variant
 * and repetition checks. Tokens consumed by the context checker are skipped by the dictionary,
 * real-word and repetition passes. All issues are mapped back to original offsets, given a context
 * snippet, filtered against ignored words and sorted by start. CheckParagraphs and CheckText reset
 * the abbreviation checker's document session first, but CheckParagraph alone does not.
 */
using System;
using System.Collections.Generic;
using MelleRix.Core.SpellCheck.Engine;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.Core.SpellCheck.Processing;
using MelleRix.Core.SpellCheck.Rules;
using MelleRix.Core.SpellCheck.Validation;

namespace MelleRix.Core.SpellCheck
{
    public class SpellCheckService
    {
        private static SpellCheckService _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Lazily builds one shared instance with the default data directory; the outer null test
        /// avoids locking once it exists, and the inner test stops two threads that both passed the
        /// outer test from each constructing one.
        /// </summary>
        public static SpellCheckService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SpellCheckService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// One dictionary manager instance is passed to every component below that takes one, so
        /// all of them consult the same dictionary object.
        /// </summary>
        private readonly SpellDictionaryManager _dictManager;
        private readonly ProtectedPatternMatcher _protectedMatcher;
        private readonly VietnameseTokenizer _tokenizer;
        private readonly CandidateGenerator _candidateGenerator;
        private readonly CandidateRanker _candidateRanker;
        private readonly CapitalizationChecker _capitalizationChecker;
        private readonly AbbreviationChecker _abbreviationChecker;
        private readonly VariantChecker _variantChecker;
        private readonly ContextualConfusionChecker _contextualChecker;
        private readonly RepetitionChecker _repetitionChecker;
        private readonly RealWordContextChecker _realWordChecker;

        public SpellDictionaryManager DictionaryManager => _dictManager;

        /// <summary>
        /// customDataDir is handed only to the dictionary manager; the tokenizer receives the
        /// protected-pattern matcher so that protected entities are marked while splitting.
        /// </summary>
        public SpellCheckService(string customDataDir = null)
        {
            _dictManager = new SpellDictionaryManager(customDataDir);
            _protectedMatcher = new ProtectedPatternMatcher();
            _tokenizer = new VietnameseTokenizer(_protectedMatcher);
            _candidateGenerator = new CandidateGenerator(_dictManager);
            _candidateRanker = new CandidateRanker(_dictManager);
            _capitalizationChecker = new CapitalizationChecker();
            _abbreviationChecker = new AbbreviationChecker(_dictManager);
            _variantChecker = new VariantChecker();
            _contextualChecker = new ContextualConfusionChecker(_dictManager);
            _repetitionChecker = new RepetitionChecker(_dictManager);
            _realWordChecker = new RealWordContextChecker(_dictManager);
        }

        /// <summary>
        /// Phải được gọi khi bắt đầu kiểm tra một tài liệu mới.
        /// </summary>
        public void ResetDocumentSession()
        {
            _abbreviationChecker.ResetDocumentSession();
        }

        public void AddCustomWord(string word)
        {
            _dictManager.AddUserWord(word);
        }

        /// <summary>
        /// Ignored words take effect at the end of CheckParagraph, where any issue whose Original
        /// text is ignored is removed.
        /// </summary>
        public void IgnoreWord(string word)
        {
            _dictManager.IgnoreWord(word);
        }

        /// <summary>
        /// Kiểm tra một danh sách đoạn văn bản (theo mô hình từng đoạn store của Word để tối ưu hiệu năng).
        /// </summary>
        public List<SpellCheckIssue> CheckParagraphs(IList<string> paragraphs, SpellCheckProfile profile = SpellCheckProfile.Administrative)
        {
            // The session is reset before the empty-input test, so even a null or empty list
            // starts a fresh session and returns an empty list.
            ResetDocumentSession();
            var allIssues = new List<SpellCheckIssue>();
            if (paragraphs == null || paragraphs.Count == 0) return allIssues;

            for (int i = 0; i < paragraphs.Count; i++)
            {
                string text = paragraphs[i];
                // Null or empty entries are skipped but i still advances, so ParagraphIndex
                // matches the position in the input list: for ["a", "", "b"], issues from "b"
                // carry index 2.
                if (string.IsNullOrEmpty(text)) continue;

                var paraIssues = CheckParagraph(text, i, profile);
                allIssues.AddRange(paraIssues);
            }

            return allIssues;
        }

        /// <summary>
        /// Kiểm tra văn bản nhỏ đơn lẻ.
        /// </summary>
        public List<SpellCheckIssue> CheckText(string text, SpellCheckProfile profile = SpellCheckProfile.Administrative)
        {
            // Treats the text as a fresh one-paragraph document, so every issue gets
            // ParagraphIndex 0.
            ResetDocumentSession();
            return CheckParagraph(text, 0, profile);
        }

        public List<SpellCheckIssue> CheckParagraph(string text, int paragraphIndex, SpellCheckProfile profile = SpellCheckProfile.Administrative)
        {
            return CheckParagraph(text, paragraphIndex, profile, System.Threading.CancellationToken.None);
        }

        public List<SpellCheckIssue> CheckParagraph(string text, int paragraphIndex, SpellCheckProfile profile, System.Threading.CancellationToken cancellationToken)
        {
            // Cancellation is tested before the empty-text shortcut, so a cancelled token throws
            // even for empty input.
            cancellationToken.ThrowIfCancellationRequested();

            var issues = new List<SpellCheckIssue>();
            if (string.IsNullOrEmpty(text)) return issues;

            // 1. Chuẩn hóa Unicode tiếng Việt (NFC) & ánh xạ offset
            var mapping = VietnameseUnicodeNormalizer.NormalizeWithMapping(text);
            // Every checker below works on normalized offsets; each issue's Start and End must be
            // mapped back through mapping before slicing the original text.
            string normalized = mapping.NormalizedText;

            // 2. Tách từ và bảo vệ các thực thể
            var tokens = _tokenizer.Tokenize(normalized);
            cancellationToken.ThrowIfCancellationRequested();

            // 3. Thu thập lỗi Real-word / Context Confusion
            HashSet<int> contextConsumedIndices;
            // Runs first because the indices it consumes are what later passes use to avoid
            // reporting the same tokens again.
            var contextIssues = _contextualChecker.Check(tokens, normalized, profile, out contextConsumedIndices);
            for (int i = 0; i < contextIssues.Count; i++)
            {
                var issue = contextIssues[i];
                // Converts normalized offsets to offsets in the caller's text so that the snippet
                // and any later highlighting line up with the unnormalized string.
                issue.Start = mapping.ToOriginalStart(issue.Start);
                issue.End = mapping.ToOriginalEnd(issue.End);
                issue.ParagraphIndex = paragraphIndex;
                issue.ContextSnippet = ExtractContextSnippet(text, issue.Start, issue.End);
                issues.Add(issue);
            }

            // 4. Lặp qua tokens để kiểm tra chính tả & viết hoa
            for (int i = 0; i < tokens.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A token already reported as a context confusion gets no second lexical issue.
                if (contextConsumedIndices.Contains(i)) continue; // Bỏ qua từ đã có lỗi context

                var token = tokens[i];
                if (token.Type != TokenType.Word) continue;

                string rawWord = token.Text;
                string lowerWord = rawWord.ToLowerInvariant();

                // Kiểm tra từ có trong từ điển hay không
                bool inDict = _dictManager.ContainsWord(rawWord) || _dictManager.ContainsWord(lowerWord)
                              || _dictManager.IsAbbreviation(rawWord)
                              || _dictManager.IsProperName(rawWord) || _dictManager.IsProperName(lowerWord)
                              || _dictManager.IsForeignTerm(rawWord) || _dictManager.IsForeignTerm(lowerWord);

                // A word is accepted when its raw or lowercase form is a dictionary word, proper
                // name or foreign term, or when its raw form is an abbreviation; abbreviations are
                // looked up only in the given casing.
                if (!inDict)
                {
                    // Hyphens, straight and curly apostrophes, and slashes mark a compound whose
                    // parts are judged separately instead of as one unknown word.
                    bool hasCompoundSeparator = rawWord.Contains("-") || rawWord.Contains("'")
                        || rawWord.Contains("’") || rawWord.Contains("‘") || rawWord.Contains("/");

                    if (hasCompoundSeparator)
                    {
                        var compoundParts = SplitCompoundParts(rawWord);
                        // With fewer than two parts, such as "-abc", which yields only "abc", the
                        // token falls through to the whole-word checks below.
                        if (compoundParts.Count >= 2)
                        {
                            var unknownParts = new List<KeyValuePair<int, string>>();
                            for (int p = 0; p < compoundParts.Count; p++)
                            {
                                if (!IsAcceptableCompoundPart(compoundParts[p].Value))
                                {
                                    unknownParts.Add(compoundParts[p]);
                                }
                            }

                            // When every part is acceptable, the compound token as a whole is
                            // accepted.
                            if (unknownParts.Count == 0) continue;

                            // The nearest Word tokens on either side give candidate generation its
                            // context; all failing parts share the same neighbours.
                            string prevWord = GetAdjacentWord(tokens, i, -1);
                            string nextWord = GetAdjacentWord(tokens, i, 1);
                            for (int p = 0; p < unknownParts.Count; p++)
                            {
                                // Part offsets are relative to the word, so they are shifted by
                                // the token start to stay in normalized coordinates: for "abc-xyz"
                                // starting at 10, part "xyz" (offset 4) spans 14 to 17.
                                int partStart = token.Start + unknownParts[p].Key;
                                int partEnd = partStart + unknownParts[p].Value.Length;
                                issues.Add(CreateLexicalIssue(text, mapping, partStart, partEnd,
                                    unknownParts[p].Value, prevWord, nextWord, paragraphIndex, null, cancellationToken));
                            }
                            // Only the failing parts are reported, never the whole compound, and
                            // the whole-word checks are skipped.
                            continue;
                        }
                    }

                    // File extensions and underscore-joined identifiers are not treated as words.
                    if (IsFileNameOrIdentifierPart(normalized, token)) continue;
                    // Single letters, such as list markers, are never flagged.
                    if (rawWord.Length == 1 && char.IsLetter(rawWord[0])) continue;
                    if (IsRomanNumeral(rawWord)) continue;

                    // Cờ báo lỗi viết hoa unaccented; từ viết hoa gốc Latin vẫn đến bước candidate/đánh giá độ tin cậy.
                    string overrideDescription = null;
                    // For all-caps tokens of two or more letters, a plain A–Z acronym that looks
                    // like Vietnamese missing its diacritics is still reported, with the override
                    // text. Other plain acronyms, and all-caps tokens with no Vietnamese vowel,
                    // are skipped. Remaining all-caps tokens, such as "ABCDEFG" (seven letters, so
                    // not an acronym here, but containing vowels), go on to the normal lexical
                    // issue.
                    if (IsAllUpper(rawWord) && rawWord.Length >= 2)
                    {
                        bool isAsciiAcronym = IsCommonAsciiAcronym(rawWord);
                        if (isAsciiAcronym && IsLikelyUnaccentedVietnamese(lowerWord))
                        {
                            overrideDescription = "Chữ in hoa không dấu: có thể thiếu dấu tiếng Việt.";
                        }
                        else if (!HasVietnameseVowel(rawWord) || isAsciiAcronym)
                        {
                            continue;
                        }
                    }

                    string prevWordCandidate = GetAdjacentWord(tokens, i, -1);
                    string nextWordCandidate = GetAdjacentWord(tokens, i, 1);

                    issues.Add(CreateLexicalIssue(text, mapping, token.Start, token.End,
                        rawWord, prevWordCandidate, nextWordCandidate, paragraphIndex, overrideDescription, cancellationToken));
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            // 5. Thu thập từ đầu vào viết sai nhưng tạo thành từ đúng khác (Real-word)
            var realWordIssues = _realWordChecker.Check(tokens, normalized, contextConsumedIndices);
            for (int i = 0; i < realWordIssues.Count; i++)
            {
                var issue = realWordIssues[i];
                issue.Start = mapping.ToOriginalStart(issue.Start);
                issue.End = mapping.ToOriginalEnd(issue.End);
                // Original is re-sliced from the caller's text so that it reflects the
                // unnormalized characters at the mapped span.
                issue.Original = text.Substring(issue.Start, issue.End - issue.Start);
                issue.ParagraphIndex = paragraphIndex;
                issue.ContextSnippet = ExtractContextSnippet(text, issue.Start, issue.End);
                issues.Add(issue);
            }

            // 6. Kiểm tra lỗi viết hoa thuật ngữ, tên đơn vị, cơ quan
            cancellationToken.ThrowIfCancellationRequested();
            // Capitalization, abbreviation and variant checks are not given the consumed indices,
            // so they may still report tokens the context checker already flagged.
            var capIssues = _capitalizationChecker.Check(tokens, normalized, profile);
            for (int i = 0; i < capIssues.Count; i++)
            {
                var issue = capIssues[i];
                issue.Start = mapping.ToOriginalStart(issue.Start);
                issue.End = mapping.ToOriginalEnd(issue.End);
                issue.ParagraphIndex = paragraphIndex;
                issue.ContextSnippet = ExtractContextSnippet(text, issue.Start, issue.End);
                issues.Add(issue);
            }

            // 7. Kiểm tra tiền lệ viết tắt
            cancellationToken.ThrowIfCancellationRequested();
            // Relies on the document session, so findings can depend on earlier paragraphs checked
            // since the last reset.
            var abbrIssues = _abbreviationChecker.Check(tokens, normalized, profile);
            for (int i = 0; i < abbrIssues.Count; i++)
            {
                var issue = abbrIssues[i];
                issue.Start = mapping.ToOriginalStart(issue.Start);
                issue.End = mapping.ToOriginalEnd(issue.End);
                issue.ParagraphIndex = paragraphIndex;
                issue.ContextSnippet = ExtractContextSnippet(text, issue.Start, issue.End);
                issues.Add(issue);
            }

            // 8. Kiểm tra biến thể du nhập và phương ngữ
            cancellationToken.ThrowIfCancellationRequested();
            var variantIssues = _variantChecker.Check(tokens, profile);
            for (int i = 0; i < variantIssues.Count; i++)
            {
                var issue = variantIssues[i];
                issue.Start = mapping.ToOriginalStart(issue.Start);
                issue.End = mapping.ToOriginalEnd(issue.End);
                issue.ParagraphIndex = paragraphIndex;
                issue.ContextSnippet = ExtractContextSnippet(text, issue.Start, issue.End);
                issues.Add(issue);
            }

            // 9. Kiểm tra lặp từ
            cancellationToken.ThrowIfCancellationRequested();
            // Original is re-sliced from the original text after mapping, as with the real-word
            // issues.
            var repIssues = _repetitionChecker.Check(tokens, normalized, contextConsumedIndices);
            for (int i = 0; i < repIssues.Count; i++)
            {
                var issue = repIssues[i];
                issue.Start = mapping.ToOriginalStart(issue.Start);
                issue.End = mapping.ToOriginalEnd(issue.End);
                issue.Original = text.Substring(issue.Start, issue.End - issue.Start);
                issue.ParagraphIndex = paragraphIndex;
                issue.ContextSnippet = ExtractContextSnippet(text, issue.Start, issue.End);
                issues.Add(issue);
            }

            // Lọc bỏ từ user ignore
            issues.RemoveAll(issue => _dictManager.IsIgnored(issue.Original));

            // Orders issues by start offset only; List.Sort is not stable, so issues sharing a
            // start may come out in any order.
            issues.Sort(delegate (SpellCheckIssue a, SpellCheckIssue b) { return a.Start.CompareTo(b.Start); });
            return issues;
        }

        /// <summary>
        /// Builds a Spelling issue for an unknown word or compound part, with severity chosen in
        /// priority order. A first ranked suggestion scoring at least 0.9 gives an Error with a
        /// "did you mean" text. Otherwise a valid syllable gives a Warning. Otherwise a foreign or
        /// unknown syllable, or an ASCII-only non-syllable, gives Info, and its suggestions are
        /// dropped unless an override description is present. Anything else stays an Error with the
        /// not-in-dictionary text. Example: top score 0.85 on a valid syllable gives a Warning.
        /// </summary>
        private SpellCheckIssue CreateLexicalIssue(string originalText, NormalizedMapping mapping,
            int normStart, int normEnd, string rawWord, string prevWord, string nextWord, int paragraphIndex,
            string overrideDescription, System.Threading.CancellationToken cancellationToken)
        {
            string lowerWord = rawWord.ToLowerInvariant();
            var candidates = _candidateGenerator.GenerateCandidates(rawWord, prevWord, nextWord, cancellationToken);
            var rankedSuggestions = _candidateRanker.RankCandidates(rawWord, candidates, prevWord, nextWord);

            var syllableStatus = SyllableValidator.Validate(lowerWord);
            SpellCheckSeverity severity = SpellCheckSeverity.Error;
            string description = "Từ không có trong từ điển tiếng Việt.";

            if (rankedSuggestions.Count > 0 && rankedSuggestions[0].Score >= 0.9)
            {
                severity = SpellCheckSeverity.Error;
                description = string.Format("Có thể bạn muốn viết: '{0}'", rankedSuggestions[0].Text);
            }
            else if (syllableStatus == SyllableValidationResult.ValidSyllable)
            {
                severity = SpellCheckSeverity.Warning;
                description = "Từ lạ hoặc chưa có trong từ điển cơ quan.";
            }
            else if (syllableStatus == SyllableValidationResult.ForeignOrUnknown || IsLikelyForeignWord(rawWord))
            {
                severity = SpellCheckSeverity.Info;
                description = "Thuật ngữ nước ngoài hoặc ký hiệu chưa được định nghĩa.";
                if (string.IsNullOrEmpty(overrideDescription))
                {
                    rankedSuggestions = new List<SpellSuggestion>();
                }
            }

            // An override turns Info into Warning and turns Error into Warning unless a suggestion
            // scored at least 0.9, then replaces the description; override issues therefore end up
            // as Error or Warning only.
            if (!string.IsNullOrEmpty(overrideDescription))
            {
                if (severity == SpellCheckSeverity.Error && (rankedSuggestions.Count == 0 || rankedSuggestions[0].Score < 0.9))
                {
                    severity = SpellCheckSeverity.Warning;
                }
                if (severity == SpellCheckSeverity.Info)
                {
                    severity = SpellCheckSeverity.Warning;
                }
                description = overrideDescription;
            }

            // Offsets arrive in normalized coordinates and are mapped here, so callers must not
            // pre-map them.
            return new SpellCheckIssue
            {
                Start = mapping.ToOriginalStart(normStart),
                End = mapping.ToOriginalEnd(normEnd),
                ParagraphIndex = paragraphIndex,
                Original = originalText.Substring(mapping.ToOriginalStart(normStart), mapping.ToOriginalEnd(normEnd) - mapping.ToOriginalStart(normStart)),
                Type = SpellCheckIssueType.Spelling,
                Severity = severity,
                Suggestions = rankedSuggestions,
                Description = description,
                ContextSnippet = ExtractContextSnippet(originalText, mapping.ToOriginalStart(normStart), mapping.ToOriginalEnd(normEnd))
            };
        }

        /// <summary>
        /// Returns each run between separators as a pair of its offset in the word and its text.
        /// The loop runs to Length inclusive so that the final run is flushed, and repeated
        /// separators yield no empty parts: "ab--c/d" gives (0,"ab"), (4,"c"), (6,"d").
        /// </summary>
        private static List<KeyValuePair<int, string>> SplitCompoundParts(string rawWord)
        {
            var parts = new List<KeyValuePair<int, string>>();
            int start = -1;
            for (int i = 0; i <= rawWord.Length; i++)
            {
                bool separator = i == rawWord.Length || rawWord[i] == '-' || rawWord[i] == '\'' || rawWord[i] == '’' || rawWord[i] == '‘' || rawWord[i] == '/';
                if (separator)
                {
                    if (start >= 0)
                    {
                        parts.Add(new KeyValuePair<int, string>(start, rawWord.Substring(start, i - start)));
                    }
                    start = -1;
                }
                else if (start < 0)
                {
                    start = i;
                }
            }
            return parts;
        }

        /// <summary>
        /// A part passes if it is a dictionary word in raw or lowercase form, a proper name,
        /// abbreviation or foreign term in raw form, a single letter, or all-caps with two or more
        /// characters. Otherwise a foreign or unknown syllable passes, a valid syllable passes only
        /// if it starts with a capital, and anything else fails, so a lowercase valid syllable
        /// missing from the dictionary is reported.
        /// </summary>
        private bool IsAcceptableCompoundPart(string part)
        {
            if (string.IsNullOrEmpty(part)) return true;
            string lower = part.ToLowerInvariant();
            if (_dictManager.ContainsWord(part) || _dictManager.ContainsWord(lower)) return true;
            if (_dictManager.IsProperName(part) || _dictManager.IsAbbreviation(part) || _dictManager.IsForeignTerm(part)) return true;
            if (part.Length == 1 && char.IsLetter(part[0])) return true;
            if (part.Length >= 2 && IsAllUpper(part)) return true;

            var status = SyllableValidator.Validate(lower);
            if (status == SyllableValidationResult.ForeignOrUnknown) return true;
            if (char.IsUpper(part[0]) && status == SyllableValidationResult.ValidSyllable) return true;
            return false;
        }

        /// <summary>
        /// True only for a word of two or more letters that is absent from the dictionary,
        /// validates as a syllable, and has an accented dictionary variant.
        /// </summary>
        private bool IsLikelyUnaccentedVietnamese(string lowerWord)
        {
            if (string.IsNullOrEmpty(lowerWord) || lowerWord.Length < 2) return false;
            if (_dictManager.ContainsWord(lowerWord)) return false;
            if (SyllableValidator.Validate(lowerWord) != SyllableValidationResult.ValidSyllable) return false;
            return _dictManager.HasAccentedVariant(lowerWord);
        }

        /// <summary>
        /// Uses normalized text and token offsets, and treats positions before the start or after
        /// the end as spaces. A token touching an underscore counts as an identifier, and a token
        /// of at most five ASCII letters right after a dot counts as a file extension, as with
        /// "docx" in "report.docx".
        /// </summary>
        private static bool IsFileNameOrIdentifierPart(string text, TextToken token)
        {
            if (string.IsNullOrEmpty(text)) return false;
            char previous = token.Start > 0 ? text[token.Start - 1] : ' ';
            char next = token.End < text.Length ? text[token.End] : ' ';
            if (previous == '_' || next == '_') return true;
            if (previous == '.' && token.Text.Length <= 5)
            {
                for (int i = 0; i < token.Text.Length; i++)
                {
                    char c = char.ToLowerInvariant(token.Text[i]);
                    if (c < 'a' || c > 'z') return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for a word of two or more characters, made only of ASCII letters, that is not a
        /// valid Vietnamese syllable.
        /// </summary>
        private static bool IsLikelyForeignWord(string rawWord)
        {
            if (string.IsNullOrEmpty(rawWord) || rawWord.Length < 2) return false;
            for (int i = 0; i < rawWord.Length; i++)
            {
                char c = char.ToLowerInvariant(rawWord[i]);
                if (c < 'a' || c > 'z') return false;
            }
            return SyllableValidator.Validate(rawWord.ToLowerInvariant()) != SyllableValidationResult.ValidSyllable;
        }

        /// <summary>
        /// Walks from the current token in the given direction (-1 or 1), skipping non-Word tokens,
        /// and returns the first word in lowercase, or null at the paragraph edge.
        /// </summary>
        private static string GetAdjacentWord(List<TextToken> tokens, int currentIndex, int direction)
        {
            for (int i = currentIndex + direction; i >= 0 && i < tokens.Count; i += direction)
            {
                if (tokens[i].Type == TokenType.Word)
                {
                    return tokens[i].Text.ToLowerInvariant();
                }
            }
            return null;
        }

        /// <summary>
        /// Takes up to 25 characters on each side of the span, adds "..." only where text was cut
        /// off, turns CR and LF into spaces and trims. Example: for length 100 and span 50 to 55,
        /// the slice is 25 to 80 with "..." at both ends.
        /// </summary>
        private static string ExtractContextSnippet(string text, int start, int end)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            int contextStart = Math.Max(0, start - 25);
            int contextEnd = Math.Min(text.Length, end + 25);
            string pre = contextStart > 0 ? "..." : string.Empty;
            string post = contextEnd < text.Length ? "..." : string.Empty;
            string snippet = text.Substring(contextStart, contextEnd - contextStart).Replace('\r', ' ').Replace('\n', ' ');
            return pre + snippet.Trim() + post;
        }

        /// <summary>
        /// Non-letters are ignored, so "VB-2" counts as upper case and a string with no letters at
        /// all returns true.
        /// </summary>
        private static bool IsAllUpper(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetter(c) && !char.IsUpper(c) && c != 'Đ') return false;
            }
            return true;
        }

        /// <summary>
        /// Vietnamese vowels with every tone mark, in both cases; all-caps tokens containing none
        /// of these are skipped as non-words.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<char> ViVowels = new System.Collections.Generic.HashSet<char>("aàáảãạăằắẳẵặâầấẩẫậeèéẻẽẹêềếểễệiìíỉĩịoòóỏõọôồốổỗộơờớởỡợuùúủũụưừứửữựyỳýỷỹỵAÀÁẢÃẠĂẰẮẲẴẶÂẦẤẨẪẬEÈÉẺẼẸÊỀẾỂỄỆIÌÍỈĨỊOÒÓỎÕỌÔỒỐỔỖỘƠỜỚỞỠỢUÙÚỦŨỤƯỪỨỬỮỰYỲÝỶỸỴ");
        /// <summary>
        /// Anchored pattern allowing up to four M's and standard subtractive pairs; it also matches
        /// an empty string, which IsRomanNumeral rejects before reaching it.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RomanNumeralRegex = new System.Text.RegularExpressions.Regex(@"^M{0,4}(CM|CD|D?C{0,3})(XC|XL|L?X{0,3})(IX|IV|V?I{0,3})$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        private static bool HasVietnameseVowel(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                if (ViVowels.Contains(s[i])) return true;
            }
            return false;
        }

        private static bool IsRomanNumeral(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 15) return false;
            string upper = s.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (c != 'I' && c != 'V' && c != 'X' && c != 'L' && c != 'C' && c != 'D' && c != 'M') return false;
            }
            return RomanNumeralRegex.IsMatch(upper);
        }

        /// <summary>
        /// True for 2 to 6 characters that are all A–Z; any accented letter, digit or lowercase
        /// letter rules it out.
        /// </summary>
        private static bool IsCommonAsciiAcronym(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length < 2 || s.Length > 6) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < 'A' || c > 'Z') return false;
            }
            return true;
        }
    }
}
