/*
 * Turns off Word's screen redraw and alert dialogs for the lifetime of an instance and restores
 * the saved values on Dispose. It is meant to wrap a long batch of edits in a using block.
 */
using System;
using Microsoft.Office.Interop.Word;
using Word = Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Interop
{
    /// <summary>
    /// Đóng băng màn hình và cảnh báo để tăng tốc Word.
    /// Trả về trạng thái cũ khi kết thúc.
    /// </summary>
    public class ScreenFreezeScope : IDisposable
    {
        private readonly Word.Application _app;
        private readonly bool _originalScreenUpdating;
        private readonly WdAlertLevel _originalDisplayAlerts;
        private bool _disposed;

        public ScreenFreezeScope(Word.Application app)
        {
            _app = app;
            if (_app != null)
            {
                try
                {
                    // Both originals are read before anything changes, so Dispose restores the
                    // user's settings rather than forcing redraw and alerts on.
                    _originalScreenUpdating = _app.ScreenUpdating;
                    _originalDisplayAlerts = _app.DisplayAlerts;

                    // Thiết lập chế độ tăng tốc
                    _app.ScreenUpdating = false;
                    _app.DisplayAlerts = WdAlertLevel.wdAlertsNone;
                }
                catch { }
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                if (_app != null)
                {
                    // Each setting is restored in its own try, so a failure on screen updating
                    // still lets alerts be restored.
                    try
                    {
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
