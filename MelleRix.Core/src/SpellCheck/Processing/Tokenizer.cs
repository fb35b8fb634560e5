/*
 * Splits text into a sequence of typed tokens, each holding its substring and its start and
 * exclusive end offsets. Tokenize first gets the sorted protected spans from the
 * ProtectedPatternMatcher. It then scans once from left to right, emitting a whole span as a
 * Protected token when the scan reaches it. Otherwise it forms a token from the current character
 * as whitespace, a number, a word or one punctuation character. IsVietnameseLetter decides which
 * characters count as word characters.
 */
using System;
using System.Collections.Generic;
using MelleRix.Core.SpellCheck.Models;

namespace MelleRix.Core.SpellCheck.Processing
{
    public class TextToken
    {
        public string Text { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
        public TokenType Type { get; set; }

        public TextToken(string text, int start, int end, TokenType type)
        {
            Text = text;
            Start = start;
            End = end;
            Type = type;
        }

        /// <summary>
        /// For example, it formats as "[Word] 'nhà' (0-3)".
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0}] '{1}' ({2}-{3})", Type, Text, Start, End);
        }
    }

    public class VietnameseTokenizer
    {
        private readonly ProtectedPatternMatcher _protectedMatcher;

        /// <summary>
        /// With null, a default matcher with only the built-in patterns and phrases is used. Pass a
        /// shared matcher for phrases added through AddPhrase to be protected here.
        /// </summary>
        public VietnameseTokenizer(ProtectedPatternMatcher protectedMatcher = null)
        {
            _protectedMatcher = protectedMatcher ?? new ProtectedPatternMatcher();
        }

        /// <summary>
        /// Tests one UTF-16 char against ASCII letters, đ/Đ and the precomposed Vietnamese vowels
        /// in both cases. A separate combining accent mark is not listed, so decomposed text splits
        /// at each mark.
        /// </summary>
        public static bool IsVietnameseLetter(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                   c == 'đ' || c == 'Đ' ||
                   c == 'à' || c == 'á' || c == 'ả' || c == 'ã' || c == 'ạ' ||
                   c == 'ă' || c == 'ằ' || c == 'ắ' || c == 'ẳ' || c == 'ẵ' || c == 'ặ' ||
                   c == 'â' || c == 'ầ' || c == 'ấ' || c == 'ẩ' || c == 'ẫ' || c == 'ậ' ||
                   c == 'è' || c == 'é' || c == 'ẻ' || c == 'ẽ' || c == 'ẹ' ||
                   c == 'ê' || c == 'ề' || c == 'ế' || c == 'ể' || c == 'ễ' || c == 'ệ' ||
                   c == 'ì' || c == 'í' || c == 'ỉ' || c == 'ĩ' || c == 'ị' ||
                   c == 'ò' || c == 'ó' || c == 'ỏ' || c == 'õ' || c == 'ọ' ||
                   c == 'ô' || c == 'ồ' || c == 'ố' || c == 'ổ' || c == 'ỗ' || c == 'ộ' ||
                   c == 'ơ' || c == 'ờ' || c == 'ớ' || c == 'ở' || c == 'ỡ' || c == 'ợ' ||
                   c == 'ù' || c == 'ú' || c == 'ủ' || c == 'ũ' || c == 'ụ' ||
                   c == 'ư' || c == 'ừ' || c == 'ứ' || c == 'ử' || c == 'ữ' || c == 'ự' ||
                   c == 'ỳ' || c == 'ý' || c == 'ỷ' || c == 'ỹ' || c == 'ỵ' ||
                   c == 'À' || c == 'Á' || c == 'Ả' || c == 'Ã' || c == 'Ạ' ||
                   c == 'Ă' || c == 'Ằ' || c == 'Ắ' || c == 'Ẳ' || c == 'Ẵ' || c == 'Ặ' ||
                   c == 'Â' || c == 'Ầ' || c == 'Ấ' || c == 'Ẩ' || c == 'Ẫ' || c == 'Ậ' ||
                   c == 'È' || c == 'É' || c == 'Ẻ' || c == 'Ẽ' || c == 'Ẹ' ||
                   c == 'Ê' || c == 'Ề' || c == 'Ế' || c == 'Ể' || c == 'Ễ' || c == 'Ệ' ||
                   c == 'Ì' || c == 'Í' || c == 'Ỉ' || c == 'Ĩ' || c == 'Ị' ||
                   c == 'Ò' || c == 'Ó' || c == 'Ỏ' || c == 'Õ' || c == 'Ọ' ||
                   c == 'Ô' || c == 'Ồ' || c == 'Ố' || c == 'Ổ' || c == 'Ỗ' || c == 'Ộ' ||
                   c == 'Ơ' || c == 'Ờ' || c == 'Ớ' || c == 'Ở' || c == 'Ỡ' || c == 'Ợ' ||
                   c == 'Ù' || c == 'Ú' || c == 'Ủ' || c == 'Ũ' || c == 'Ụ' ||
                   c == 'Ư' || c == 'Ừ' || c == 'Ứ' || c == 'Ử' || c == 'Ữ' || c == 'Ự' ||
                   c == 'Ỳ' || c == 'Ý' || c == 'Ỷ' || c == 'Ỹ' || c == 'Ỵ';
        }

        public List<TextToken> Tokenize(string text)
        {
            var tokens = new List<TextToken>();
            if (string.IsNullOrEmpty(text))
                return tokens;

            // Sorted by Start, so one index (spanIndex) can follow the next span that has not been
            // passed.
            var protectedSpans = _protectedMatcher.FindProtectedSpans(text);
            int spanIndex = 0;

            int i = 0;
            int len = text.Length;

            while (i < len)
            {
                // If within a protected span, add it and jump
                if (spanIndex < protectedSpans.Count && 
                    i >= protectedSpans[spanIndex].Start && i < protectedSpans[spanIndex].End)
                {
                    var span = protectedSpans[spanIndex];
                    tokens.Add(new TextToken(
                        text.Substring(span.Start, span.End - span.Start),
                        span.Start,
                        span.End,
                        TokenType.Protected));
                    i = span.End;
                    spanIndex++;
                    continue;
                }
                else if (spanIndex < protectedSpans.Count && i >= protectedSpans[spanIndex].End)
                {
                    // The scan is already past this span's end, so the index moves on without
                    // using a character. The continue rechecks the next span at the same position.
                    spanIndex++;
                    continue;
                }

                // Classes are tried in order: whitespace, digit, letter, then a single punctuation
                // character. char.IsDigit also accepts other Unicode decimal digits.
                char current = text[i];

                // 1. Whitespace
                if (char.IsWhiteSpace(current))
                {
                    // A run of whitespace, including line breaks, becomes one token.
                    int start = i;
                    while (i < len && char.IsWhiteSpace(text[i]))
                    {
                        i++;
                    }
                    tokens.Add(new TextToken(text.Substring(start, i - start), start, i, TokenType.Whitespace));
                    continue;
                }

                // 2. Numbers
                if (char.IsDigit(current))
                {
                    // '.' and ',' stay in the number only when a digit follows. For example,
                    // "1.000," gives the Number token "1.000", and the last comma is left for the
                    // punctuation branch.
                    int start = i;
                    while (i < len && (char.IsDigit(text[i]) || text[i] == '.' || text[i] == ','))
                    {
                        // Allow decimal/thousand separators only if followed by digit
                        if ((text[i] == '.' || text[i] == ',') &&
                            (i + 1 >= len || !char.IsDigit(text[i + 1])))
                        {
                            break;
                        }
                        i++;
                    }
                    tokens.Add(new TextToken(text.Substring(start, i - start), start, i, TokenType.Number));
                    continue;
                }

                // 3. Vietnamese Words
                if (IsVietnameseLetter(current))
                {
                    // A word token is cut at the next protected span's start, so it never runs
                    // into a span.
                    int start = i;
                    // The word may not go past the start of the span that spanIndex points to, or
                    // past the end of the text when no span is left.
                    int limit = spanIndex < protectedSpans.Count ? protectedSpans[spanIndex].Start : len;
                    while (i < limit)
                    {
                        char ch = text[i];
                        // Keep token boundaries at spaces, punctuation, numbers or dashes, 
                        // while allowing internal words inside compound words joined by hyphens or apostrophes
                        if (IsVietnameseLetter(ch))
                        {
                            i++;
                            continue;
                        }
                        else if (ch == '\'' || ch == '’' || ch == '‘' || ch == '-' || ch == '/')
                        {
                            // Check if next char is still a Vietnamese letter
                            if (i + 1 < limit && IsVietnameseLetter(text[i + 1]))
                            {
                                // Joins words across an apostrophe, hyphen or slash. For example,
                                // "e-mail" and "và/hoặc" each become one Word. A separator with no
                                // letter after it, before the limit, ends the word.
                                i += 2; // Include separator and the following letter
                                continue;
                            }
                            else
                            {
                                // The separator is left for the next loop pass, which emits it as
                                // Punctuation.
                                break;
                            }
                        }
                        // Any other character, such as a digit, whitespace or other punctuation,
                        // ends the word.
                        break;
                    }
                    tokens.Add(new TextToken(text.Substring(start, i - start), start, i, TokenType.Word));
                    continue;
                }

                // 4. Punctuation / symbols
                tokens.Add(new TextToken(current.ToString(), i, i + 1, TokenType.Punctuation));
                i++;
            }

            return tokens;
        }
    }
}
