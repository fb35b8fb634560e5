/*
 * Shows a progress window with a title, status text, a percentage label and a bar made of two
 * star-sized grid columns. UpdateProgress and CloseProgress move themselves onto the window's own
 * dispatcher thread, so any thread can call them. After each update, layout is forced and DoEvents
 * pumps the dispatcher, so the window repaints even while the caller keeps its thread busy. The
 * Cancel button sets IsCancelRequested once and then invokes the CancelRequested subscribers.
 */
using System;
using System.Windows;
using System.Security.Permissions;

namespace MelleRix.UI.Common
{
    public partial class ProgressDialog : Window
    {
        private Action _cancelRequested; // Các callback nhận yêu cầu hủy.

        /// <summary>
        /// Tỷ lệ điền hiện tại (0..100). Đọc trực tiếp
        /// từ hai định nghĩa lưới Star trong ColumnDefinition.
        /// </summary>
        public double CurrentFillRatio
        {
            get
            {
                if (colFill == null || colEmpty == null) return 0;
                // The result is the fill share of the total stars: after UpdateProgress(30) the
                // widths are 30 and 70, so it returns 30. A zero total returns 0 rather than
                // dividing by zero.
                double fill = colFill.Width.Value, empty = colEmpty.Width.Value, total = fill + empty;
                return total > 0 ? (fill / total * 100) : 0;
            }
        }

        public ProgressDialog()
        {
            InitializeComponent();
        }

        public ProgressDialog(string title, string statusMessage = "")
            : this()
        {
            // A null or empty argument leaves the text set in the XAML.
            if (!string.IsNullOrEmpty(title))
            {
                lblTitle.Text = title;
            }

            if (!string.IsNullOrEmpty(statusMessage))
            {
                lblStatus.Text = statusMessage;
            }
        }

        /// <summary>Cập nhật phần trăm và thông điệp. Có thể gọi từ thread bất kỳ.</summary>
        public void UpdateProgress(int percent, string statusMessage, string title = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so the calling thread waits until the same arguments have
                // been applied on the window's thread.
                Dispatcher.Invoke(new Action(() =>
                    UpdateProgress(percent, statusMessage, title)));
                return;
            }

            // Out-of-range values are clamped first, so -5 becomes 0 and 150 becomes 100.
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;

            // A null or empty title or message keeps the current text, so callers can move only
            // the bar.
            if (!string.IsNullOrEmpty(title))
            {
                lblTitle.Text = title;
            }

            if (!string.IsNullOrEmpty(statusMessage))
            {
                lblStatus.Text = statusMessage;
            }

            lblPercent.Text = $"Tiến trình: {percent}%";

            // Thanh tiến trình: cột Star đã điền so với cột Star còn trống.
            // Khi percent = 0 thì ẩn phần đã điền.
            if (colFill != null && colEmpty != null)
            {
                // At 0 the fill element is collapsed and the empty column takes all 100 stars.
                if (percent <= 0)
                {
                    colFill.Width = new GridLength(0, GridUnitType.Star);
                    colEmpty.Width = new GridLength(100, GridUnitType.Star);
                    if (barFill != null) barFill.Visibility = Visibility.Collapsed;
                }
                else
                {
                    if (barFill != null) barFill.Visibility = Visibility.Visible;
                    colFill.Width = new GridLength(percent, GridUnitType.Star);
                    // After clamping, 100 - percent cannot go below 0. For 40, the columns get 40
                    // and 60 stars.
                    colEmpty.Width = new GridLength(Math.Max(0, 100 - percent), GridUnitType.Star);
                }
            }

            // Without this pump the new values would not be drawn until the caller's thread
            // returns to its message loop.
            this.UpdateLayout();
            DoEvents();
        }

        /// <summary>Gắn callback cancel từ app layer (ProgressDialogHost).</summary>
        public event Action CancelRequested
        {
            add { _cancelRequested += value; }
            remove { _cancelRequested -= value; }
        }

        /// <summary>Kiểm tra — true nếu user đã nhấn Hủy.</summary>
        public bool IsCancelRequested { get; private set; }

        /// <summary>Bật/tắt nút Hủy. Gọi trước khi chạy nếu task có thể cancel.</summary>
        public void EnableCancel(bool enabled)
        {
            if (btnCancel != null)
                btnCancel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Đóng dialog (thread-safe).</summary>
        public void CloseProgress()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(CloseProgress));
                return;
            }

            // Any exception from Close is swallowed, so callers can call this without checking the
            // window's state.
            try { Close(); } catch { }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (IsCancelRequested) return; // Một lần — chống double-click.

            IsCancelRequested = true;
            btnCancel.IsEnabled = false;
            btnCancel.Content = "Đang dừng...";
            lblHint.Text = "Sẽ dừng ngay sau bước đang chạy...";

            // Subscriber exceptions are ignored, so the button stays in its stopping state
            // whatever a callback does.
            Action cb = _cancelRequested;
            if (cb != null)
            {
                try { cb(); } catch { }
            }
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // DragMove needs the left button to be down; the try guards against it throwing
                // anyway.
                try { DragMove(); } catch { }
            }
        }

        [SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        public static void DoEvents()
        {
            // ExitFrame is queued at Background priority, below input and render. The nested loop
            // therefore runs all pending higher-priority work before ExitFrame sets Continue to
            // false and PushFrame returns.
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Windows.Threading.DispatcherOperationCallback(ExitFrame), frame);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        private static object ExitFrame(object frame)
        {
            ((System.Windows.Threading.DispatcherFrame)frame).Continue = false;
            return null;
        }
    }
}
