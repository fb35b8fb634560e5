/*
 * Prints a given Word document through PrintEngine, choosing odd, even, all or a custom page
 * range, a copy count, reverse order and a printer. The printer list is filled once the window has
 * loaded. The quick odd/even buttons and the main print button all go through DoPrint, which
 * checks the document and copy count before printing and reports the result in a message box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelleRix.WordEngine;
using Microsoft.Office.Interop.Word;

namespace MelleRix.UI.Common
{
    public partial class PrintDuplexDialog : System.Windows.Window
    {
        private readonly Document _doc;

        public PrintDuplexDialog(Document doc)
        {
            InitializeComponent();
            _doc = doc;
            // Printer lookup is deferred to Loaded so the combo box exists when its items are
            // assigned.
            this.Loaded += PrintDuplexDialog_Loaded;
        }

        private void PrintDuplexDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // If the printer lookup throws, the error is swallowed and the combo box is left empty
            // with no selection.
            try
            {
                string defaultPrinter;
                var printers = PrintEngine.GetInstalledPrinters(out defaultPrinter);
                cboPrinters.ItemsSource = printers;

                // The system default printer is preselected if it is in the list; otherwise the
                // first printer is, and an empty list leaves nothing selected.
                if (!string.IsNullOrEmpty(defaultPrinter) && printers.Contains(defaultPrinter))
                {
                    cboPrinters.SelectedItem = defaultPrinter;
                }
                else if (printers.Count > 0)
                {
                    cboPrinters.SelectedIndex = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// The quick buttons ignore the radio choice, the custom range and the reverse checkbox.
        /// </summary>
        private void BtnOddFast_Click(object sender, RoutedEventArgs e)
        {
            DoPrint(WdPrintOutPages.wdPrintOddPagesOnly, "", false);
        }

        private void BtnEvenFast_Click(object sender, RoutedEventArgs e)
        {
            DoPrint(WdPrintOutPages.wdPrintEvenPagesOnly, "", false);
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            WdPrintOutPages pageType = WdPrintOutPages.wdPrintAllPages;
            // pages stays empty except for a custom range, which must be non-blank text such as
            // "1-10" or "1,3,5".
            string pages = "";

            if (rbOdd.IsChecked == true)
            {
                pageType = WdPrintOutPages.wdPrintOddPagesOnly;
            }
            else if (rbEven.IsChecked == true)
            {
                pageType = WdPrintOutPages.wdPrintEvenPagesOnly;
            }
            else if (rbCustom.IsChecked == true)
            {
                pages = (txtPages.Text ?? "").Trim();
                if (string.IsNullOrEmpty(pages))
                {
                    MessageBox.Show("Vui lòng nhập dải trang cần in (ví dụ: 1-10 hoặc 1,3,5).", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            bool reverse = chkReverse.IsChecked == true;
            DoPrint(pageType, pages, reverse);
        }

        private void DoPrint(WdPrintOutPages pageType, string pages, bool reverse)
        {
            if (_doc == null)
            {
                MessageBox.Show("Không tìm thấy tài liệu Word đang mở.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int copies;
            // Text that is not a number, or a value below 1, becomes one copy; for example, "abc"
            // or "0" gives 1.
            if (!int.TryParse(txtCopies.Text, out copies) || copies < 1)
                copies = 1;

            // Null when no printer is selected; it is passed to PrintEngine unchanged.
            string selectedPrinter = cboPrinters.SelectedItem as string;

            try
            {
                PrintEngine.PrintPages(_doc, pageType, pages, copies, reverse, selectedPrinter);

                string pageTypeName = "";
                switch (pageType)
                {
                    case WdPrintOutPages.wdPrintOddPagesOnly: pageTypeName = "trang lẻ"; break;
                    case WdPrintOutPages.wdPrintEvenPagesOnly: pageTypeName = "trang chẵn"; break;
                    default: pageTypeName = "các trang đã chọn"; break;
                }

                MessageBox.Show($"Đã gửi lệnh in {pageTypeName} đến máy in thành công!", "In ấn hoàn tất", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi trong quá trình in: {ex.Message}", "Lỗi in ấn", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
