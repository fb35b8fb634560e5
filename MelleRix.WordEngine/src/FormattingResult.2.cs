/*
 * Holds the outcome of one layout-standardisation run: a success flag, a message, the rule pack,
 * counts of processed paragraphs, tables and components, the elapsed time, any error, and header
 * and signature statuses. Three static factories build the common shapes. NotApplied is for a run
 * that did nothing but may offer template insertion, Succeeded writes its own summary message from
 * the counts, and Failed wraps an exception. Every property stays settable, so callers can fill in
 * fields the factories leave at their defaults, such as ComponentsFormatted, SafeModeApplied,
 * HeaderStatus and SignatureStatus.
 */
using System;
using MelleRix.Core.Enums;

namespace MelleRix.WordEngine
{
    /// <summary>
    /// Đối tượng chứa kết quả của một hành động chuẩn hóa văn bản.
    /// Được sử dụng để hiển thị thông tin tóm tắt và kích hoạt UI.
    /// </summary>
    public class FormattingResult
    {
        /// <summary>
        /// Trạng thái thành công (true) hoặc thất bại (false).
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Thông điệp đại diện trạng thái (dùng cho Toast/Log).
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Bộ quy tắc đã áp dụng.
        /// </summary>
        public RulePackType RulePack { get; set; }

        /// <summary>
        /// Số đoạn văn bản đã xử lý.
        /// </summary>
        public int ParagraphsProcessed { get; set; }

        /// <summary>
        /// Số bảng biểu đã xử lý.
        /// </summary>
        public int TablesProcessed { get; set; }

        /// <summary>
        /// Số thành phần (Heading, Caption, Footnote) đã định dạng.
        /// </summary>
        public int ComponentsFormatted { get; set; }

        /// <summary>
        /// Thời gian xử lý tính bằng mili-giây.
        /// </summary>
        public long ElapsedMilliseconds { get; set; }

        /// <summary>
        /// Ngoại lệ nếu có lỗi phát sinh.
        /// </summary>
        public Exception Error { get; set; }

        /// <summary>
        /// Thể hiện quá trình chuẩn hóa được tối ưu bằng chế độ SafeMode (ghi đè thay vì xóa sửa).
        /// </summary>
        public bool SafeModeApplied { get; set; }

        /// <summary>
        /// Trạng thái của Header (Heading) sau khi xử lý.
        /// </summary>
        public string HeaderStatus { get; set; }

        /// <summary>
        /// Trạng thái của chữ ký (Signature Block) sau khi xử lý.
        /// </summary>
        public string SignatureStatus { get; set; }

        /// <summary>
        /// Cờ xác nhận tài liệu có thể được chèn mẫu (trong trường hợp không chuẩn hóa trực tiếp).
        /// </summary>
        public bool CanInsertTemplate { get; set; }

        /// <summary>
        /// Tạo một kết quả thất bại chưa áp dụng chuẩn hóa.
        /// </summary>
        public static FormattingResult NotApplied(RulePackType rulePack, string message, bool canInsertTemplate)
        {
            // Counts and elapsed time stay at zero and Error stays null, so CanInsertTemplate is
            // the only thing that tells the caller whether a template can be offered instead.
            return new FormattingResult
            {
                Success = false,
                RulePack = rulePack,
                Message = message,
                CanInsertTemplate = canInsertTemplate
            };
        }

        /// <summary>
        /// Tạo một kết quả thành công.
        /// </summary>
        public static FormattingResult Succeeded(RulePackType rulePack, int paragraphs, int tables, long elapsedMs)
        {
            // The message is built from the same numbers, so 12 paragraphs, 3 tables and 450 ms
            // give a summary that names 12, 3 and 450 ms. ComponentsFormatted is not set here and
            // stays 0 unless the caller assigns it.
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
        /// Tạo một kết quả thất bại với lỗi chi tiết.
        /// </summary>
        public static FormattingResult Failed(Exception ex)
        {
            // RulePack keeps its enum default because only the exception is passed in. A null ex
            // does not throw and instead yields a generic failure message.
            return new FormattingResult
            {
                Success = false,
                Error = ex,
                Message = ex != null ? ex.Message : "Đã có lỗi xảy ra trong quá trình chuẩn hóa."
            };
        }
    }
}
