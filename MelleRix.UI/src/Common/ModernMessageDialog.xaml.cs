/*
 * Shows a styled modal message box in one of five looks, chosen by ConfigureType from the dialog
 * type. Each static Show helper builds a dialog, hands it to SetOwnerIfProvided to attach a native
 * owner window, and blocks on ShowDialog. Only ShowConfirm reads a result back, through Confirmed,
 * so the caller learns whether OK was pressed.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MelleRix.UI.Common
{
    public partial class ModernMessageDialog : Window
    {
        /// <summary>
        /// Only the OK button sets this to true. The cancel button and closing from the title bar
        /// both leave it false.
        /// </summary>
        public bool Confirmed { get; private set; }

        public ModernMessageDialog()
        {
            InitializeComponent();
        }

        public ModernMessageDialog(string message, string title, MessageDialogType type = MessageDialogType.Information, string okText = "Đóng", string cancelText = "Hủy Bỏ")
        {
            InitializeComponent();

            txtMessage.Text = message ?? "";
            // A null or empty title falls back to a fixed default title, and the window caption
            // always mirrors the header text.
            txtTitle.Text = string.IsNullOrEmpty(title) ? "V-Format 2.3.1" : title;
            this.Title = txtTitle.Text;

            btnOk.Content = okText;
            btnCancel.Content = cancelText;

            // Must run after the button labels are assigned, because the Question branch reads the
            // OK label and may replace it.
            ConfigureType(type);
        }

        private void ConfigureType(MessageDialogType type)
        {
            switch (type)
            {
                case MessageDialogType.Success:
                    txtCategory.Text = "Thao tác thành công";
                    borderIconBox.Background = new SolidColorBrush(Color.FromRgb(236, 253, 245)); // Light emerald
                    // FindResource throws if the key is not found along the window's resource
                    // lookup chain, so every icon key used here must be reachable.
                    pathIcon.Data = (Geometry)this.FindResource("IconCheck");
                    pathIcon.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // Emerald
                    break;
                case MessageDialogType.Warning:
                    txtCategory.Text = "Cảnh báo & Lưu ý";
                    borderIconBox.Background = new SolidColorBrush(Color.FromRgb(255, 251, 235)); // Amber light
                    pathIcon.Data = (Geometry)this.FindResource("IconWarning");
                    pathIcon.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11)); // Amber
                    break;
                case MessageDialogType.Error:
                    txtCategory.Text = "Lỗi hệ thống";
                    borderIconBox.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242)); // Red light
                    pathIcon.Data = (Geometry)this.FindResource("IconError");
                    pathIcon.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red
                    break;
                case MessageDialogType.Question:
                    txtCategory.Text = "Xác nhận hành động";
                    borderIconBox.Background = new SolidColorBrush(Color.FromRgb(238, 242, 255)); // Indigo light
                    pathIcon.Data = (Geometry)this.FindResource("IconQuestion");
                    pathIcon.Fill = new SolidColorBrush(Color.FromRgb(79, 70, 229)); // Indigo
                    // Of the five branches, only this one touches the cancel button's visibility.
                    btnCancel.Visibility = Visibility.Visible;
                    // Replaces the generic close label with a confirm label only when the caller
                    // kept that close label. For example, a Question dialog built with the
                    // constructor's default okText ends up showing the confirm text, while a
                    // caller's own label is kept unchanged.
                    if (btnOk.Content.ToString() == "Đóng")
                    {
                        btnOk.Content = "Đồng ý";
                    }
                    break;
                default:
                    txtCategory.Text = "Thông tin thể thức";
                    borderIconBox.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)); // Blue light
                    pathIcon.Data = (Geometry)this.FindResource("IconInfo");
                    pathIcon.Fill = new SolidColorBrush(Color.FromRgb(37, 99, 235)); // Blue
                    break;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            // Setting DialogResult ends the ShowDialog call. WPF throws InvalidOperationException
            // here if the window was opened with Show instead.
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            this.DialogResult = false;
            this.Close();
        }

        public static void ShowInfo(string message, string title = "V-Format 2.3.1", IntPtr? ownerHwnd = null)
        {
            // Non-question dialogs pass a null cancel label, since ConfigureType makes the cancel
            // button visible only for Question.
            ShowDialogInternal(message, title, MessageDialogType.Information, "Đóng", null, ownerHwnd);
        }

        public static void ShowSuccess(string message, string title = "V-Format 2.3.1", IntPtr? ownerHwnd = null)
        {
            ShowDialogInternal(message, title, MessageDialogType.Success, "Đóng", null, ownerHwnd);
        }

        public static void ShowWarning(string message, string title = "V-Format 2.3.1", IntPtr? ownerHwnd = null)
        {
            ShowDialogInternal(message, title, MessageDialogType.Warning, "Đóng", null, ownerHwnd);
        }

        public static void ShowError(string message, string title = "V-Format 2.3.1", IntPtr? ownerHwnd = null)
        {
            ShowDialogInternal(message, title, MessageDialogType.Error, "Đóng", null, ownerHwnd);
        }

        public static bool ShowConfirm(string message, string title = "V-Format 2.3.1", string okText = "Đồng ý", string cancelText = "Hủy Bỏ", IntPtr? ownerHwnd = null)
        {
            var dialog = new ModernMessageDialog(message, title, MessageDialogType.Question, okText, cancelText);
            SetOwnerIfProvided(dialog, ownerHwnd);
            dialog.ShowDialog();
            // ShowDialog blocks until the window closes, so Confirmed is final when read here.
            return dialog.Confirmed;
        }

        private static void ShowDialogInternal(string message, string title, MessageDialogType type, string okText, string cancelText, IntPtr? ownerHwnd)
        {
            var dialog = new ModernMessageDialog(message, title, type, okText, cancelText);
            SetOwnerIfProvided(dialog, ownerHwnd);
            dialog.ShowDialog();
        }

        private static void SetOwnerIfProvided(Window win, IntPtr? ownerHwnd)
        {
            // A null or zero handle skips ownership, and the dialog opens unowned.
            if (ownerHwnd.HasValue && ownerHwnd.Value != IntPtr.Zero)
            {
                try
                {
                    // WindowInteropHelper lets a native window handle own this WPF dialog, not
                    // only another WPF Window. Any failure is swallowed so the message is still
                    // shown.
                    new System.Windows.Interop.WindowInteropHelper(win).Owner = ownerHwnd.Value;
                }
                catch
                {
                    // Silent fallback
                }
            }
        }
    }
}
