/*
 * Pairs a spell-check issue with the index and the start and end positions of the Word paragraph
 * it was found in. The constructor sets all four values, and they stay settable afterwards.
 */
using MelleRix.Core.SpellCheck.Models;

namespace MelleRix.WordEngine.SpellCheck
{
    /// <summary>
    /// Ngữ cảnh của một lỗi chính tả gắn với đoạn văn chứa nó trong tài liệu Word.
    /// </summary>
    public class WordSpellIssueContext
    {
        public SpellCheckIssue Issue { get; set; }
        public int ParagraphIndex { get; set; }
        public int ParaRangeStart { get; set; }
        public int ParaRangeEnd { get; set; }

        public WordSpellIssueContext(SpellCheckIssue issue, int paraIndex, int paraStart, int paraEnd)
        {
            Issue = issue;
            ParagraphIndex = paraIndex;
            ParaRangeStart = paraStart;
            ParaRangeEnd = paraEnd;
        }
    }
}
