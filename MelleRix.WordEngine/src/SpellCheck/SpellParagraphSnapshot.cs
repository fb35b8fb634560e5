/*
 * Records a paragraph as it was when the spell check scanned it: its untrimmed text, its 1-based
 * index and the start and end of its range. The private setters keep these values exactly as
 * captured, so later code can compare the paragraph's current state against them before changing
 * any text.
 */
using System;

namespace MelleRix.WordEngine.SpellCheck
{
    /// <summary>
    /// Bản chụp đoạn văn tại thời điểm quét kiểm tra chính tả để dùng kiểm tra tính toàn vẹn khi sửa lỗi
    /// và tránh việc thay đổi lại văn bản ngoài ý muốn.
    /// </summary>
    public sealed class SpellParagraphSnapshot
    {
        /// <summary>
        /// Nội dung văn bản gốc của đoạn văn (chưa trim).
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Vị trí chỉ số đoạn văn (1-based) trong tài liệu.
        /// </summary>
        public int ParagraphIndex { get; private set; }

        /// <summary>
        /// Ký tự bắt đầu của Range đoạn văn này trong tài liệu.
        /// </summary>
        public int RangeStart { get; private set; }

        /// <summary>
        /// Ký tự kết thúc của Range đoạn văn này trong tài liệu.
        /// </summary>
        public int RangeEnd { get; private set; }

        /// <summary>
        /// The values are stored exactly as given, with no checks, so a null text or a start past
        /// the end is kept unchanged.
        /// </summary>
        public SpellParagraphSnapshot(string text, int paragraphIndex, int rangeStart, int rangeEnd)
        {
            Text = text;
            ParagraphIndex = paragraphIndex;
            RangeStart = rangeStart;
            RangeEnd = rangeEnd;
        }
    }
}
