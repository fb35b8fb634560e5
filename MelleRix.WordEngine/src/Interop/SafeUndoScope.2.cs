/*
 * Groups every Word edit made while the scope is alive into one custom undo entry named by
 * actionName. The constructor starts the record and Dispose ends it and releases the UndoRecord
 * COM wrapper, so the edits belong inside a using block. If app is null or Word refuses to start
 * the record, the scope does nothing and the edits fall into Word's ordinary undo entries.
 */
using System;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Interop
{
    /// <summary>
    /// Bao gói UndoRecord của Word để gom nhóm tất cả thay đổi (định dạng, text) 
    /// trong quá trình thực hiện thành 1 hành động thống nhất.
    /// Đảm bảo người dùng có thể bấm Ctrl+Z để hoàn tác nhanh chóng toàn bộ 
    /// quá trình chuẩn hóa thể thức chỉ trong 1 lần.
    /// </summary>
    public class SafeUndoScope : IDisposable
    {
        private readonly Application _app;
        private UndoRecord _undoRecord;
        /// <summary>
        /// This is set only after StartCustomRecord succeeds, so Dispose never ends a record that
        /// this scope did not start.
        /// </summary>
        private bool _isStarted;
        /// <summary>
        /// Makes any Dispose call after the first do nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Khởi tạo scope và bắt đầu tạo Undo Record tùy chỉnh.
        /// </summary>
        public SafeUndoScope(Application app, string actionName = "V-Format Chuẩn Hóa Thể Thức")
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
                        _isStarted = true;
                    }
                }
                catch
                {
                    // Bỏ qua nếu Word từ chối tạo custom record (VD: đang trong undo)
                }
            }
        }

        /// <summary>
        /// Kết thúc và chốt Undo Record.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                if (_isStarted && _undoRecord != null)
                {
                    try
                    {
                        _undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                        // Bỏ qua lỗi
                    }
                    finally
                    {
                        // Runs even if EndCustomRecord threw, so the wrapper is released and the
                        // field is set to null either way.
                        ComReleaser.Release(ref _undoRecord);
                    }
                }
            }
        }
    }
}
