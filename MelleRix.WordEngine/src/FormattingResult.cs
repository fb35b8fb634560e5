/*
 * Carries the outcome of a formatting run. A success holds the rule pack, the paragraph and table
 * counts and the elapsed time; a failure holds the exception. The two factory methods fill Message
 * to match the other fields.
 */
using System;
using MelleRix.Core.Enums;

namespace MelleRix.WordEngine
{
    /// <summary>
    /// Kết quả sau khi thực thi tiến trình định dạng/chuẩn hóa với Microsoft Word.
    /// </summary>
    public class FormattingResult
    {
        /// <summary>Có thành công không.</summary>
        public bool Success { get; set; }

        /// <summary>Thông điệp kết quả hoặc chi tiết lỗi.</summary>
        public string Message { get; set; }

        /// <summary>Bộ quy tắc đã dùng.</summary>
        public RulePackType RulePack { get; set; }

        /// <summary>Số đoạn văn đã chuẩn hóa.</summary>
        public int ParagraphsProcessed { get; set; }

        /// <summary>Số bảng biểu đã chuẩn hóa.</summary>
        public int TablesProcessed { get; set; }

        /// <summary>Thời gian thực thi (mili-giây).</summary>
        public long ElapsedMilliseconds { get; set; }

        /// <summary>Exception gốc nếu có lỗi.</summary>
        public Exception Error { get; set; }

        /// <summary>
        /// Tạo kết quả thành công chuẩn hóa có thống kê.
        /// </summary>
        public static FormattingResult Succeeded(RulePackType rulePack, int paragraphs, int tables, long elapsedMs)
        {
            // The message embeds the same counts as the properties. For example, 12 paragraphs, 3
            // tables and 450 ms give "Chuẩn hóa thành công 12 đoạn văn, 3 bảng (450 ms)".
            return new FormattingResult
            {
                Success = true,
                RulePack = rulePack,
                ParagraphsProcessed = paragraphs,
                TablesProcessed = tables,
                ElapsedMilliseconds = elapsedMs,
                Message = $"Chuẩn hóa thành công {paragraphs} đoạn văn, {tables} bảng ({elapsedMs} ms)"
            };
        }

        /// <summary>
        /// Tạo kết quả thất bại mang theo exception.
        /// </summary>
        public static FormattingResult Failed(Exception ex)
        {
            // A failure leaves RulePack and the counts at their defaults. With a null exception,
            // Error stays null and a fixed message is used.
            return new FormattingResult
            {
                Success = false,
                Error = ex,
                Message = ex != null ? ex.Message : "Đã có lỗi xảy ra trong quá trình chuẩn hóa."
            };
        }
    }
}
