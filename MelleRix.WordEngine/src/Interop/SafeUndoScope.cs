/*
 * Groups every Word change made while an instance is alive into one named undo entry, so a single
 * Undo reverts them all. The constructor starts a custom record on the application's UndoRecord
 * and Dispose ends it, so the scope belongs in a using block around the formatting work. If Word
 * or the record is unavailable, the scope does nothing and changes are recorded as usual.
 */
using System;
using Microsoft.Office.Interop.Word;
using Word = Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Interop
{
    /// <summary>
    /// Khối gom thay đổi vào một bước Undo (SafeUndoScope).
    /// Bắt đầu một Custom UndoRecord trong Word; mọi thay đổi bên trong Scope được gom
    /// thành một bước để người dùng có thể hoàn tác (Undo) một lần. Dispose() kết thúc UndoRecord.
    /// </summary>
    public class SafeUndoScope : IDisposable
    {
        private readonly Word.Application _app;
        private Word.UndoRecord _undoRecord;
        private bool _isStarted;
        private bool _disposed;

        /// <summary>
        /// Khởi tạo khối bảo vệ định dạng V-Format.
        /// </summary>
        /// <param name="app">Ứng dụng Word</param>
        /// <param name="actionName">Tên tính năng đang chạy</param>
        public SafeUndoScope(Word.Application app, string actionName = "V-Format Chuẩn Hóa Thể Thức")
        {
            _app = app;
            if (_app != null)
            {
                try
                {
                    _undoRecord = _app.UndoRecord;
                    if (_undoRecord != null)
                    {
                        _undoRecord.StartCustomRecord(actionName);
                        // Set only after StartCustomRecord succeeds, so Dispose never ends a
                        // record this instance did not start.
                        _isStarted = true;
                    }
                }
                catch
                {
                    // Nếu ứng dụng Word từ chối UndoRecord, chạy bình thường
                    if (_undoRecord != null)
                    {
                        ComReleaser.Release(ref _undoRecord);
                    }
                }
            }
        }

        /// <summary>
        /// Giải phóng Scope. Nếu _isStarted == true, kết thúc UndoRecord.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // Set first, so a second Dispose call does nothing even if ending the record
                // throws.
                _disposed = true;
                if (_isStarted && _undoRecord != null)
                {
                    try
                    {
                        _undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                        // Bỏ qua lỗi kết thúc Undo Record.
                    }
                    finally
                    {
                        ComReleaser.Release(ref _undoRecord);
                    }
                }
            }
        }
    }
}
