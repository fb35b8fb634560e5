/*
 * Shows an audit report as read-only text in a modal window, with a one-line badge that sums up
 * the result and a button that copies the report to the clipboard. ShowReport builds the dialog,
 * can attach it to a native owner window, and blocks until the window closes.
 */
using System;
using System.Windows;

namespace MelleRix.UI.Common
{
    public partial class AuditReportDialog : Window
    {
        public AuditReportDialog()
        {
            InitializeComponent();
        }

        public AuditReportDialog(string reportText, int commentsCount = 0, int incompleteCount = 0)
        {
            InitializeComponent();
            txtReportContent.Text = reportText ?? "";

            // The badge shows only one case, checked in order. Any positive comment count wins
            // even when items are incomplete: 3 comments and 2 incomplete shows the count 3. Zero
            // or negative counts fall through to the later cases.
            if (commentsCount > 0)
            {
                txtBadge.Text = $"{commentsCount} lỗi/cảnh báo trong lượt rà soát";
            }
            else if (incompleteCount > 0)
            {
                txtBadge.Text = "Còn mục chưa kiểm tra được";
            }
            else
            {
                txtBadge.Text = "Không phát hiện lỗi trong mục đã kiểm tra";
            }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can fail while another process holds the clipboard, so the
                // error text is shown instead of the click handler throwing.
                Clipboard.SetText(txtReportContent.Text);
                txtCopyFeedback.Text = "✓ Đã sao chép nội dung báo cáo vào bộ nhớ tạm!";
            }
            catch (Exception ex)
            {
                txtCopyFeedback.Text = "Không thể sao chép: " + ex.Message;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public static void ShowReport(string reportText, int commentsCount = 0, IntPtr? ownerHwnd = null, int incompleteCount = 0)
        {
            var dialog = new AuditReportDialog(reportText, commentsCount, incompleteCount);
            // A missing or zero handle skips ownership. Any failure while attaching the owner is
            // swallowed, and the report still opens unowned.
            if (ownerHwnd.HasValue && ownerHwnd.Value != IntPtr.Zero)
            {
                try
                {
                    new System.Windows.Interop.WindowInteropHelper(dialog).Owner = ownerHwnd.Value;
                }
                catch
                {
                    // Silent fallback
                }
            }
            dialog.ShowDialog();
        }
    }
}
