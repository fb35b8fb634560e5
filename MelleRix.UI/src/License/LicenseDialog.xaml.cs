/*
 * Defines two license windows. LicenseDialog wraps a LicenseViewModel: it caps its size to the
 * screen work area, picks its opening tab from IsSuccess, and gives the model a close callback and
 * itself as owner. Unless told otherwise, it also asks the model to load transfer status once the
 * window has loaded. LicenseRequiredDialog builds its layout in code and offers three buttons,
 * each of which records a LicenseRequiredChoice and closes. Ask shows it modally and returns that
 * choice, which is Close by default.
 */
using System;
using System.Windows;
using MelleRix.UI.Common;

namespace MelleRix.UI.License
{
    public partial class LicenseDialog : Window
    {
        public LicenseDialog() : this(new LicenseViewModel(), true)
        {
        }

        /// <summary>
        /// Both public constructors pass true, so only the internal constructor can skip loading
        /// transfer status.
        /// </summary>
        public LicenseDialog(LicenseViewModel vm) : this(vm ?? new LicenseViewModel(), true)
        {
        }

        internal LicenseDialog(LicenseViewModel vm, bool loadTransferStatus)
        {
            InitializeComponent();
            // Capping the size at the work area keeps the window within the usable screen,
            // excluding the taskbar.
            MaxHeight = SystemParameters.WorkArea.Height;
            MaxWidth = SystemParameters.WorkArea.Width;
            // Tab index 2 is selected when the model already reports success; otherwise the first
            // tab is selected.
            LicenseTabs.SelectedIndex = vm.IsSuccess ? 2 : 0;
            // Both of these capture this window, so commands in the model can close it or use it
            // as a parent for other windows.
            vm.CloseAction = () => Close();
            vm.OwnerWindow = this;
            DataContext = vm;
            if (loadTransferStatus)
            {
                // Deferring to Loaded starts the status load after the window is shown rather than
                // during construction. The handler runs on every Loaded event.
                Loaded += (s, e) => vm.LoadTransferStatus();
            }
        }
    }

    public class LicenseRequiredDialog : Window
    {
        public const string DialogTitle = "Kích hoạt bản quyền V-Format";
        public const string DialogMessage = "Bạn cần kích hoạt bản quyền V-Format để sử dụng tính năng này.\n\nNếu đã mua, hãy chọn ‘Nhập mã bản quyền’. Nếu chưa có mã, bạn có thể chọn ‘Mua bản quyền’ để xem các gói sử dụng.";

        public LicenseRequiredChoice Choice { get; private set; }

        public LicenseRequiredDialog()
        {
            // Because Choice starts as Close, dismissing the window from the title bar without
            // pressing a button reports Close.
            Choice = LicenseRequiredChoice.Close;
            Title = DialogTitle;
            Width = 500;
            MinWidth = 360;
            // Width is fixed at 500 while height follows the content, so the wrapped message sets
            // the dialog height.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Tahoma, Arial");
            Background = System.Windows.Media.Brushes.White;

            var root = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(22, 20, 22, 18)
            };

            root.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = DialogTitle,
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)),
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = System.Windows.TextWrapping.Wrap
            });

            root.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = DialogMessage,
                FontSize = 13,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                LineHeight = 20
            });

            // The WrapPanel moves buttons onto a new line if their labels do not fit the width.
            var buttons = new System.Windows.Controls.WrapPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };

            // The first button is the default, so Enter picks EnterKey. The close button is the
            // cancel button, so Escape clicks it and records Close.
            buttons.Children.Add(MakeButton("Nhập mã bản quyền", LicenseRequiredChoice.EnterKey, true));
            buttons.Children.Add(MakeButton("Mua bản quyền", LicenseRequiredChoice.Buy, false));
            var close = MakeButton("Đóng", LicenseRequiredChoice.Close, false);
            close.IsCancel = true;
            buttons.Children.Add(close);

            root.Children.Add(buttons);
            Content = root;
        }

        private System.Windows.Controls.Button MakeButton(string text, LicenseRequiredChoice choice, bool isDefault)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = text,
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(8, 6, 0, 0),
                MinWidth = 90,
                IsDefault = isDefault
            };

            button.Click += (s, e) =>
            {
                // Each button stores its own choice before closing; Ask reads Choice after
                // ShowDialog returns.
                Choice = choice;
                Close();
            };

            return button;
        }

        public static LicenseRequiredChoice Ask(IntPtr ownerHwnd)
        {
            var dialog = new LicenseRequiredDialog();
            // Setting a native owner keeps the dialog above the calling window. A zero handle
            // leaves the dialog unowned, and any failure while setting the owner is swallowed, so
            // the dialog still shows.
            if (ownerHwnd != IntPtr.Zero)
            {
                try { new System.Windows.Interop.WindowInteropHelper(dialog).Owner = ownerHwnd; }
                catch { }
            }
            dialog.ShowDialog();
            return dialog.Choice;
        }
    }
}
