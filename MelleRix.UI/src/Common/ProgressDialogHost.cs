using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace MelleRix.UI.Common
{
    /// <summary>
    /// Host progress dialog trên <b>thread UI riêng</b> của WPF, độc lập với thread đang làm việc.
    /// Dùng một thread/Dispatcher thứ cấp để cửa sổ vẫn vẽ lại được trong khi thread gọi đang bận.
    ///
    /// Cách dùng:
    /// <code>
    /// using (var host = ProgressDialogHost.Start("Đang tạo...", null, IntPtr.Zero, true))
    /// {
    ///     host.Update(25, "Bước 1...");
    ///     // làm việc lâu dài: kiểm tra host.IsCancelRequested nếu cần
    /// }
    /// </code>
    /// </summary>
    public sealed class ProgressDialogHost : IDisposable
    {
        public bool IsCancelRequested
        {
            get { return _cancelRequested; } 
        }

        private Thread _thread;
        private Dispatcher _dispatcher;
        private ProgressDialog _dialog;
        /// <summary>
        /// Set on the dialog thread and read by the worker thread, hence volatile.
        /// </summary>
        private volatile bool _cancelRequested;
        private volatile bool _disposed;
        private readonly ManualResetEvent _ready = new ManualResetEvent(false);
        private readonly object _sync = new object();
        /// <summary>
        /// The pending fields and _updateQueued are guarded by _sync; many Update calls merge into
        /// one queued dispatcher operation that applies the latest values.
        /// </summary>
        private int _pendingPercent;
        private string _pendingMessage;
        private bool _updateQueued;
        private struct NativeRect { public int Left, Top, Right, Bottom; }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        private ProgressDialogHost() {}

        /// <summary>
        /// Tạo host chạy dialog trên một thread STA riêng, hiển thị rồi chờ dispose.
        /// </summary>
        /// <param name="title">Tiêu đề dialog.</param>
        /// <param name="statusMessage">Thông điệp trạng thái ban đầu.</param>
        /// <param name="ownerHwnd">Cửa sổ để căn giữa dialog lên trên; IntPtr.Zero nếu không có.</param>
        /// <param name="allowCancel">True = hiển thị nút Hủy.</param>
        public static ProgressDialogHost Start(string title, string statusMessage, IntPtr ownerHwnd, bool allowCancel)
        {
            var host = new ProgressDialogHost();
            // STA is required for WPF windows; a background thread cannot keep the process alive
            // if Dispose is never called.
            host._thread = new Thread(() => host.Run(title, statusMessage, ownerHwnd, allowCancel));
            host._thread.SetApartmentState(ApartmentState.STA);
            host._thread.IsBackground = true;
            host._thread.Name = "V-Format Progress";
            host._thread.Start();
            // Waits up to 5 s for the dialog to show; after a timeout or a failure the host is
            // still returned and Update quietly does nothing while _dialog is null.
            host._ready.WaitOne(5000);
            return host;
        }

        private void Run(string title, string statusMessage, IntPtr ownerHwnd, bool allowCancel)
        {
            try
            {
                // Dispatcher của chính thread STA này.
                _dispatcher = Dispatcher.CurrentDispatcher;
                _dialog = new ProgressDialog(title, statusMessage);
                _dialog.EnableCancel(allowCancel);
                // A cancel click only sets a flag; the worker must poll IsCancelRequested.
                _dialog.CancelRequested += () => { _cancelRequested = true; };
                CenterOver(_dialog, ownerHwnd);
                _dialog.Closed += (s, e) =>
                {
                    // Closing the window stops Dispatcher.Run below, so the thread ends.
                    try { _dispatcher.BeginInvokeShutdown(DispatcherPriority.Background); }
                    catch { }
                };

                _dialog.Show();
            }
            catch
            {
                _dialog = null; // Không hiển thị được; thoát êm.
            }
            finally
            {
                // Set in finally so Start is never left waiting the full timeout when construction
                // throws.
                _ready.Set();
            }

            if (_dialog != null)
            {
                // Runs this thread's message loop until shutdown; without it the shown window
                // would freeze.
                try { Dispatcher.Run(); } // Block until dispatcher stops.
                catch { }
            }
        }

        /// <summary>Cập nhật thanh tiến trình. Thread-safe lên thread UI của dialog.</summary>
        public void Update(int percent, string message)
        {
            if (_disposed || _dispatcher == null || _dialog == null) return;

            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(_sync, ref lockTaken);
                _pendingPercent = percent;
                // An empty message keeps the last non-empty text instead of clearing it.
                if (!string.IsNullOrEmpty(message))
                {
                    _pendingMessage = message;
                }

                // One apply operation is already queued and will pick up these new values, so no
                // second one is queued.
                if (_updateQueued)
                {
                    return;
                }

                _updateQueued = true;
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(_sync);
                }
            }

            try
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    int percentToApply;
                    string messageToApply;

                    bool lockTakenApply = false;
                    try
                    {
                        System.Threading.Monitor.Enter(_sync, ref lockTakenApply);
                        percentToApply = _pendingPercent;
                        messageToApply = _pendingMessage;
                        // Cleared under the lock before applying, so an Update that arrives during
                        // the apply queues a new operation rather than being lost.
                        _updateQueued = false;
                    }
                    finally
                    {
                        if (lockTakenApply)
                        {
                            System.Threading.Monitor.Exit(_sync);
                        }
                    }

                    try
                    {
                        if (_dialog != null && _dialog.IsVisible)
                        {
                            _dialog.UpdateProgress(percentToApply, messageToApply);
                        }
                    }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>Dispose → đóng dialog và shutdown thread. Gọi trong <c>using</c>.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            // A second Dispose returns at once; Update checks _disposed too, so calls made after
            // Dispose are ignored.
            _disposed = true;

            try
            {
                if (_dispatcher != null && _dialog != null)
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { _dialog.Close(); } catch { }
                    }));
                }
            }
            catch { }

            // Waits at most 3 s; the thread is a background thread, so a stuck dialog cannot block
            // process exit.
            try { if (_thread == null || _thread.Join(3000)) _ready.Dispose(); } catch { }
        }

        /// <summary>
        /// Đặt dialog giữa cửa sổ chủ. Dùng GetWindowRect để đọc vùng chữ nhật của cửa sổ chủ
        /// rồi quy đổi từ pixel thiết bị sang đơn vị WPF. Nếu ownerHwnd rỗng hoặc không đọc được
        /// vùng cửa sổ thì giữ vị trí mặc định.
        /// </summary>
        private static void CenterOver(Window dialog, IntPtr ownerHwnd)
        {
            try
            {
                NativeRect r;
                if (ownerHwnd == IntPtr.Zero || !GetWindowRect(ownerHwnd, out r) || r.Right <= r.Left) return;

                // Căn giữa khi đã có PresentationSource để lấy hệ số DPI.
                dialog.SourceInitialized += (s, e) =>
                {
                    try
                    {
                        PresentationSource src = PresentationSource.FromVisual(dialog);
                        double scaleX = 1, scaleY = 1;
                        if (src != null && src.CompositionTarget != null)
                        {
                            System.Windows.Media.Matrix m = src.CompositionTarget.TransformFromDevice;
                            // TransformFromDevice converts device pixels to DIPs, for example 0.8
                            // at 125% scaling turns a centre at x=1000 px into 800.
                            scaleX = m.M11;
                            scaleY = src.CompositionTarget.TransformFromDevice.M22;
                        }
                        double wWidth = dialog.ActualWidth > 0 ? dialog.ActualWidth : dialog.Width;
                        // 170 is used as the height when layout has not yet measured the
                        // SizeToContent window.
                        double wHeight = dialog.ActualHeight > 0 ? dialog.ActualHeight : 170;
                        dialog.Left = ((r.Left + r.Right) / 2.0) * scaleX - (wWidth / 2);
                        dialog.Top = ((r.Top + r.Bottom) / 2.0) * scaleY - (wHeight / 2);
                    }
                    catch { }
                };
                // Manual is required, otherwise CenterScreen would override Left and Top set in
                // SourceInitialized.
                dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            }
            catch { }          // Best-effort: lỗi thì giữ vị trí mặc định.
        }
    }
}
