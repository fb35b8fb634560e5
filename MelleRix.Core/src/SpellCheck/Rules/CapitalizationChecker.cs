/*
 * Walks the token list once, using an expectUpper flag to find sentence starts. The flag starts
 * true, is set again by a newline token or a punctuation token judged to end a sentence, and is
 * cleared by every word, number or protected token. Two warnings are produced. The first is a
 * lowercase word where a sentence start is expected, except single-letter list markers and
 * connecting conjunctions. The second is a lowercase điều, chương, mục or phần followed by a
 * number, Roman numeral or digit-led word, unless it is preceded by a compound head such as
 * "danh". IsSentenceTerminator reads raw text offsets around the token to reject ellipses, listed
 * abbreviations and initials.
 */
using System;
using System.Collections.Generic;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.Core.SpellCheck.Processing;

namespace MelleRix.Core.SpellCheck.Rules
{
    public class CapitalizationChecker
    {
        // Từ đứng trước tạo thành danh từ ghép (vd: danh mục, cổ phần), không phải viện dẫn
        private static readonly HashSet<string> CompoundHeads = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "danh", "hạng", "đề", "tiết", "chuyên",
            "tiểu", "thành", "bộ", "cổ", "từng", "phân", "khẩu"
        };

        // Các chữ viết tắt có dấu chấm ở cuối (KHÔNG được coi là ngắt câu)
        private static readonly HashSet<string> PeriodAbbreviations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TP", "Tp", "ThS", "TS", "PGS", "GS", "BS", "KS", "CN", "Tr", "St", "vd", "VD", "Th", "Q", "P", "Ths", "Đ/c", "đ/c"
        };

        // Các liên từ nối (không bắt đầu câu mới)
        private static readonly HashSet<string> ConnectingConjunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "và", "hoặc", "hay", "nhưng", "song", "mà", "cũng", "với"
        };

        public List<SpellCheckIssue> Check(List<TextToken> tokens, string text, SpellCheckProfile profile)
        {
            List<SpellCheckIssue> issues = new List<SpellCheckIssue>();
            if (tokens == null || tokens.Count == 0) return issues;

            // Starting true means the first word of the text is checked as a sentence start.
            bool expectUpper = true;

            for (int i = 0; i < tokens.Count; i++)
            {
                TextToken token = tokens[i];

                if (token.Type == TokenType.Whitespace)
                {
                    continue;
                }

                if (token.Type == TokenType.Punctuation)
                {
                    // Kiểm tra kết thúc câu: ., !, ?, hoặc xuống dòng \n
                    if (token.Text == "\n" || IsSentenceTerminator(text, tokens, i))
                    {
                        expectUpper = true;
                    }
                    // Other punctuation such as commas and colons leaves the flag unchanged.
                    continue;
                }

                if (token.Type == TokenType.Protected || token.Type == TokenType.Number)
                {
                    // A number or protected token fills the sentence-start position, so a
                    // lowercase word after it is not flagged.
                    expectUpper = false;
                    continue;
                }

                if (token.Type == TokenType.Word)
                {
                    string word = token.Text;

                    // 1. Kiểm tra viết hoa chữ cái đầu câu
                    if (expectUpper && char.IsLower(word[0]))
                    {
                        // Case 1: Ký tự đơn lẻ đánh mục (vd: "b. Hạng mục...")
                        if (word.Length == 1 && i + 1 < tokens.Count)
                        {
                            // A lowercase single letter followed by ".", ")", "-" or "/" is
                            // treated as a list marker and keeps the flag set. In "b. hạng mục"
                            // the "." still ends a sentence, so "hạng" is flagged.
                            TextToken nextTok = GetNextNonWhitespaceToken(tokens, i);
                            if (nextTok != null && (nextTok.Text == "." || nextTok.Text == ")" || nextTok.Text == "-" || nextTok.Text == "/"))
                            {
                                expectUpper = true;
                                continue;
                            }
                        }

                        // Case 2: Loại bỏ liên từ nối đầu câu (vd: và, hoặc, nhưng)
                        if (IsConnectingConjunction(word))
                        {
                            // A leading conjunction is accepted and also counts as the sentence's
                            // first word, so the word after it is not checked.
                            expectUpper = false;
                            continue;
                        }

                        // Chữ cái đầu câu viết thường -> Cảnh báo
                        string suggestion = char.ToUpperInvariant(word[0]) + (word.Length > 1 ? word.Substring(1) : string.Empty);
                        SpellCheckIssue issue = new SpellCheckIssue
                        {
                            Start = token.Start,
                            End = token.End,
                            Original = word,
                            Type = SpellCheckIssueType.Capitalization,
                            Severity = SpellCheckSeverity.Warning,
                            RuleId = "CAP_SENTENCE_START",
                            Source = "Nghị định 30/2020/NĐ-CP, Phụ lục II, Mục I",
                            Description = "Chữ cái đầu câu phải viết hoa."
                        };
                        // Only the first character is uppercased; the rest of the word is kept as
                        // typed.
                        issue.Suggestions.Add(new SpellSuggestion(suggestion, 0.95, "Viết hoa chữ cái đầu câu"));
                        issues.Add(issue);
                    }

                    // 2. Kiểm tra viện dẫn cấu trúc (Phần, Chương, Mục, Điều) bị viết thường
                    if (char.IsLower(word[0]))
                    {
                        // This check runs even after a sentence-start issue, so a lowercase "điều
                        // 5" at a sentence start yields both issues.
                        string lowerWord = word.ToLowerInvariant();
                        if (lowerWord == "điều" || lowerWord == "chương" || lowerWord == "mục" || lowerWord == "phần")
                        {
                            // Nếu không phải là danh từ ghép ("danh mục"), kiểm tra số kèm theo phía sau
                            if (i + 1 < tokens.Count && !IsCompoundHead(GetPrevWord(tokens, i)))
                            {
                                // GetPrevWord gives null when the nearest non-whitespace token is
                                // not a word, so a reference after punctuation is always checked.
                                // "danh mục 3" is skipped because "danh" is a compound head, while
                                // "chương IV" and "điều 5" are flagged. A single Roman letter such
                                // as "c" also qualifies.
                                TextToken nextTok = GetNextNonWhitespaceToken(tokens, i);
                                if (nextTok != null && (nextTok.Type == TokenType.Number || (nextTok.Type == TokenType.Word && (IsRomanNumeral(nextTok.Text) || char.IsDigit(nextTok.Text[0])))))
                                {
                                    // Viện dẫn cụ thể (vd: Điều 10, Chương 5, Phần 2) tại Mục V.7 => Phải viết hoa
                                    string suggestion = char.ToUpperInvariant(word[0]) + word.Substring(1);
                                    SpellCheckIssue issue = new SpellCheckIssue
                                    {
                                        Start = token.Start,
                                        End = token.End,
                                        Original = word,
                                        Type = SpellCheckIssueType.Capitalization,
                                        Severity = SpellCheckSeverity.Warning,
                                        RuleId = "CAP_LEGAL_STRUCT_REF",
                                        Source = "Nghị định 30/2020/NĐ-CP, Phụ lục II, Mục V.7",
                                        Description = $"Viết hoa chữ cái đầu của {suggestion} khi viện dẫn điều khoản văn bản cụ thể."
                                    };
                                    issue.Suggestions.Add(new SpellSuggestion(suggestion, 0.95, "Viết hoa thành tố viện dẫn"));
                                    issues.Add(issue);
                                }
                            }
                        }
                    }

                    // Every word, flagged or not, clears the flag, so only the first word of a
                    // sentence is checked for capitals.
                    expectUpper = false;
                }
            }

            return issues;
        }

        private static bool IsCompoundHead(string previousWord)
        {
            return previousWord != null && CompoundHeads.Contains(previousWord);
        }

        /// <summary>
        /// Whitespace is skipped; null is returned when no earlier token exists or the nearest
        /// non-whitespace one is not a word.
        /// </summary>
        private static string GetPrevWord(List<TextToken> tokens, int currentIndex)
        {
            for (int i = currentIndex - 1; i >= 0; i--)
            {
                if (tokens[i].Type != TokenType.Whitespace)
                {
                    if (tokens[i].Type != TokenType.Word) return null;
                    return tokens[i].Text;
                }
            }
            return null;
        }

        /// <summary>
        /// Only ".", "!" and "?" can end a sentence. With no source text there is no context to
        /// inspect, so they are accepted at once. Start and End are used as offsets into text, and
        /// End is treated as exclusive.
        /// </summary>
        private static bool IsSentenceTerminator(string text, List<TextToken> tokens, int index)
        {
            TextToken tok = tokens[index];
            string termStr = tok.Text;

            if (termStr != "." && termStr != "!" && termStr != "?") return false;
            if (string.IsNullOrEmpty(text)) return true;

            int tokStart = tok.Start;
            int tokEnd = tok.End;

            // 0. Kiểm tra dấu chấm liền kề dấu chấm khác hoặc dấu ba chấm
            if (termStr == ".")
            {
                // A space stands in at the text edges, so a period at position 0 or at the very
                // end is not treated as part of an ellipsis.
                char prevChar = tokStart > 0 ? text[tokStart - 1] : ' ';
                char nextChar = tokEnd < text.Length ? text[tokEnd] : ' ';

                if (prevChar == '.' || prevChar == '…' ||
                    nextChar == '.' || nextChar == '…')
                {
                    return false;
                }

                // 0.2. Kiểm tra chữ viết tắt (danh sách abbr hoặc từ đơn 1 ký tự liền kề)
                string prevWord = index > 0 && tokens[index - 1].Type == TokenType.Word
                                 ? tokens[index - 1].Text
                                 : null;
                // The previous word counts only if it directly precedes the period with no
                // whitespace token between them. For "N.V." the period after "V" is rejected
                // because a "." precedes "V". The period after "N" is rejected further on because
                // it is followed by "V", not whitespace.
                if (prevWord != null)
                {
                    if (PeriodAbbreviations.Contains(prevWord)) return false;

                    // Từ đơn 1 ký tự đứng ngay sau dấu chấm (ví dụ: N.V.) => Viết tắt
                    if (prevWord.Length == 1 && tokens[index - 1].Start > 0 && text[tokens[index - 1].Start - 1] == '.')
                    {
                        return false;
                    }
                }
            }

            // Closing quotes and brackets are skipped, so in `hết." Sau` the period still ends the
            // sentence; a non-whitespace character after them means it does not.
            int j = tokEnd;
            while (j < text.Length && IsClosingMark(text[j]))
            {
                j++;
            }

            if (j >= text.Length) return true;

            char c = text[j];
            return char.IsWhiteSpace(c);
        }

        private static bool IsClosingMark(char c)
        {
            return c == '"' || c == '\'' || c == '”' || c == '’' || c == ')' || c == ']' || c == '»';
        }

        private static TextToken GetNextNonWhitespaceToken(List<TextToken> tokens, int currentIndex)
        {
            for (int i = currentIndex + 1; i < tokens.Count; i++)
            {
                if (tokens[i].Type != TokenType.Whitespace)
                {
                    return tokens[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Matching ignores case, so "Và" and "và" are both conjunctions.
        /// </summary>
        private static bool IsConnectingConjunction(string word)
        {
            if (string.IsNullOrEmpty(word)) return false;
            return ConnectingConjunctions.Contains(word);
        }

        /// <summary>
        /// Only the letters are checked, not numeral syntax, so "IIII" or "mix" qualify; an empty
        /// string does not.
        /// </summary>
        private static bool IsRomanNumeral(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            string upper = s.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (c != 'I' && c != 'V' && c != 'X' && c != 'L' && c != 'C' && c != 'D' && c != 'M')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
