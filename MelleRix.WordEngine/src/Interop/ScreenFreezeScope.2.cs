/*
 * Turns off Word's screen redraw and alerts for the lifetime of the scope and puts back the saved
 * values on Dispose. The constructor reads both settings before changing either of them. Dispose
 * restores each setting in its own try, so a failure on one does not prevent restoring the other.
 * With a null app, the scope does nothing.
 */
using System;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Interop
{
    /// <summary>
    /// Cơ chế đóng băng giao diện người dùng (ScreenUpdating = false) khi đang chuẩn hóa
    /// hàng trăm mục lục/trang để đạt hiệu suất cao nhất và tránh tình trạng nhấp nháy màn hình.
    /// </summary>
    public class ScreenFreezeScope : IDisposable
    {
        private readonly Application _app;
        private readonly bool _originalScreenUpdating;
        private readonly WdAlertLevel _originalDisplayAlerts;
        private bool _disposed;

        public ScreenFreezeScope(Application app)
        {
            _app = app;

            if (_app != null)
            {
                try
                {
                    // The values are read before anything is changed, so in nested scopes the
                    // inner scope restores the settings the outer one applied, and the outer scope
                    // later restores the originals.
                    _originalScreenUpdating = _app.ScreenUpdating;
                    _originalDisplayAlerts = _app.DisplayAlerts;

                    // Dừng vẽ lại màn hình Word
                    _app.ScreenUpdating = false;

                    // Tắt thông báo popup của Word
                    _app.DisplayAlerts = WdAlertLevel.wdAlertsNone;
                }
                catch
                {
                    // Bỏ qua lỗi nếu có
                }
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // Set before restoring so that a second Dispose does not write the settings again.
                _disposed = true;

                if (_app != null)
                {
                    try
                    {
                        // Khôi phục trạng thái cũ
                        _app.ScreenUpdating = _originalScreenUpdating;
                    }
                    catch { }

                    try
                    {
                        _app.DisplayAlerts = _originalDisplayAlerts;
                    }
                    catch { }
                }
            }
        }
    }
}
