using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace MelleRix.UI.Common
{
    /// <summary>
    /// Mở liên kết ngoài an toàn. Chỉ cho phép URL tuyệt đối HTTPS thuộc miền brivinex.com,
    /// dùng cổng mặc định và không kèm thông tin đăng nhập. Mọi URL khác đều bị từ chối
    /// trước khi chạm shell. Nếu mở trình duyệt thất bại, hiển thị hộp thoại có thể sao chép link.
    /// </summary>
    public static class ExternalLinkHelper
    {
        public static string BuyLicenseUrl
        {
            get { return "https://brivinex.com/san-pham-chi-tiet?slug=mellerix"; }
        }

        public const string BuyLicenseFailMessage =
            "Không thể mở trang mua bản quyền. Bạn có thể sao chép liên kết bên dưới và mở bằng trình duyệt.";

        public const string BuyTransferFailMessage =
            "Không thể mở trang mua lượt đổi máy. Bạn có thể sao chép liên kết bên dưới và mở bằng trình duyệt.";

        /// <summary>Điểm thay thế cho kiểm thử: nếu khác null, TryOpen gọi nó thay vì mở shell.</summary>
        internal static System.Action<string> TestLauncher;

        public static bool IsAllowedUrl(string url)
        {
            Uri uri;
            // Each check rejects a different escape: a relative URL, http or another scheme, a
            // look-alike host, an explicit non-default port, or a "user:pass@" prefix before the
            // host.
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && uri.Host.Equals("brivinex.com", StringComparison.OrdinalIgnoreCase)
                && uri.IsDefaultPort
                && string.IsNullOrEmpty(uri.UserInfo);
        }

        public static bool OpenBuyLicensePage(Window owner = null, IntPtr ownerHwnd = default(IntPtr))
        {
            return TryOpen(BuyLicenseUrl, BuyLicenseFailMessage, owner, ownerHwnd);
        }

        /// <summary>
        /// Trả true nếu mở trình duyệt THÀNH CÔNG. Thất bại → hiển thị dialog có thể copy URL.
        /// Trả false nếu URL không thuộc whitelist.
        /// </summary>
        public static bool TryOpen(string url, string failMessage, Window owner = null, IntPtr ownerHwnd = default(IntPtr))
        {
            // The URL is checked before any shell call, so a rejected link never launches anything
            // and never shows the copy dialog; the caller only sees false.
            if (!IsAllowedUrl(url))
            {
                return false;
            }

            try
            {
                // A set test hook replaces the shell launch entirely; if it throws, the code falls
                // through to the copy-link dialog just like a real launch failure.
                if (TestLauncher != null)
                {
                    TestLauncher(url);
                }
                else
                {
                    // UseShellExecute must be true so the shell hands the URL to the default
                    // browser; with it false, Process.Start would look for an executable named
                    // after the URL.
                    var startInfo = new ProcessStartInfo(url) { UseShellExecute = true };
                    // Process.Start can return null when the shell reuses an existing browser
                    // process; the using block accepts null and only frees the handle.
                    using (var process = Process.Start(startInfo))
                    {
                        // Không cần chờ process kết thúc; chỉ cần xác nhận shell đã nhận lệnh.
                    }
                }

                // True means the shell accepted the request, not that the page actually loaded.
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, so the URL and the message text stay out
                // of the trace.
                Trace.WriteLine("Open link failed: " + ex.GetType().Name);
            }

            try
            {
                // A failure in the fallback dialog is logged and swallowed, so TryOpen never
                // throws and always returns false after a failed launch.
                ShowCopyLinkDialog(url, failMessage, owner, ownerHwnd);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Copy link dialog failed: " + ex.GetType().Name);
            }

            return false;
        }

        /// <summary>
        /// Hiển thị hộp thoại modal chứa thông điệp, liên kết và nút sao chép liên kết.
        /// </summary>
        public static void ShowCopyLinkDialog(string url, string message, Window owner = null, IntPtr ownerHwnd = default(IntPtr))
        {
            var win = new Window
            {
                Title = "V-Format 2.3.1",
                SizeToContent = SizeToContent.Height,
                Width = 520,
                MinWidth = 380,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Tahoma, Arial")
            };

            if (owner != null)
            {
                win.Owner = owner;
            }
            else if (ownerHwnd != IntPtr.Zero)
            {
                // Khi chưa có Window của app (Word add-in dialog), gắn owner bằng HWND.
                try { new System.Windows.Interop.WindowInteropHelper(win).Owner = ownerHwnd; } catch { }
            }

            var panel = new StackPanel { Margin = new Thickness(20) };

            panel.Children.Add(new TextBlock
            {
                Text = message ?? "",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 12)
            });

            var box = new TextBox
            {
                Text = url,
                IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily("Consolas, Courier New"),
                Padding = new Thickness(6),
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(box);

            var status = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = System.Windows.Media.Brushes.SeaGreen
            };
            panel.Children.Add(status);

            var buttonBar = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };

            var btnCopy = new Button
            {
                Content = "Sao chép liên kết",
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 0),
                IsDefault = true
            };
            btnCopy.Click += (s, e) =>
            {
                try
                {
                    // Clipboard.SetText can throw when another process holds the clipboard open,
                    // so the catch falls back to selecting the text for a manual Ctrl+C.
                    System.Windows.Clipboard.SetText(url);
                    status.Foreground = System.Windows.Media.Brushes.SeaGreen;
                    status.Text = "Đã sao chép liên kết. Hãy dán vào thanh địa chỉ của trình duyệt.";
                }
                catch
                {
                    box.Focus();
                    box.SelectAll();
                    status.Foreground = System.Windows.Media.Brushes.DarkOrange;
                    status.Text = "Chưa sao chép được tự động. Liên kết đã được chọn, hãy nhấn Ctrl+C.";
                }
            };

            // IsCancel already closes a modal window on Esc; the Click handler also closes it when
            // the button is clicked with the mouse.
            var btnClose = new Button
            {
                Content = "Đóng",
                Padding = new Thickness(18, 6, 18, 6),
                IsCancel = true
            };
            btnClose.Click += (s, e) => win.Close();

            buttonBar.Children.Add(btnCopy);
            buttonBar.Children.Add(btnClose);
            panel.Children.Add(buttonBar);

            win.Content = panel;
            win.ShowDialog();
        }
    }
}
