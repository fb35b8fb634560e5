/*
 * Collects PDF paths from the constructor, a file picker or drag-and-drop, and converts each one
 * to a .docx with the same base name, written to a chosen folder or beside the PDF. Each
 * conversion first tries SmartOcrEngine on a worker thread, sending progress back through the
 * Dispatcher. When that engine is unavailable or gives no output, it falls back to PdfEngine,
 * which uses the Word instance passed to the constructor and runs on the UI thread. Each file in a
 * run updates _lastOutputDir, which the open-folder button later reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace MelleRix.UI.Common
{
    public partial class PdfConverterDialog : Window
    {
        /// <summary>
        /// Word instance supplied by the caller; the Reflow fallback uses it, and so does opening
        /// the first converted document afterwards.
        /// </summary>
        private readonly global::Microsoft.Office.Interop.Word.Application _wordApp;
        /// <summary>
        /// Output folder of the file processed most recently in a run; it stays empty until the
        /// first run, and then BtnOpenFolder_Click falls back to the first listed file's folder.
        /// </summary>
        private string _lastOutputDir = "";

        public bool EnableOcr { get; set; }

        public PdfConverterDialog(global::Microsoft.Office.Interop.Word.Application wordApp, string initialPdfPath = null)
        {
            InitializeComponent();
            _wordApp = wordApp;

            // Suppress hộp thoại cảnh báo PDF Reflow của Word
            MelleRix.WordEngine.PdfEngine.EnsurePdfReflowAlertSuppressed();

            UpdateEngineBadge();

            // An initial path is added only if that file exists; otherwise the list starts empty.
            if (!string.IsNullOrEmpty(initialPdfPath) && File.Exists(initialPdfPath))
            {
                lstFiles.Items.Add(initialPdfPath);
            }
        }

        /// <summary>
        /// The badge names the engine a conversion will try first; if the availability check
        /// throws, a generic label is shown instead.
        /// </summary>
        private void UpdateEngineBadge()
        {
            try
            {
                if (MelleRix.WordEngine.SmartOcrEngine.IsSmartOcrAvailable())
                {
                    txtEngineBadge.Text = "⚡ Chuẩn thể thức văn bản & Bảng biểu";
                }
                else
                {
                    txtEngineBadge.Text = "⚡ Microsoft Word Reflow";
                }
            }
            catch
            {
                txtEngineBadge.Text = "⚡ Chuẩn thể thức văn bản";
            }
        }

        private void BtnAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Tệp PDF (*.pdf)|*.pdf|Tất cả tệp (*.*)|*.*",
                Multiselect = true,
                Title = "Chọn tệp PDF để chuyển sang Word"
            };

            if (dlg.ShowDialog() == true)
            {
                foreach (var file in dlg.FileNames)
                {
                    // Duplicates are detected by exact string match against items already listed;
                    // unlike drag-and-drop, this path does not filter by extension.
                    if (!lstFiles.Items.Contains(file))
                    {
                        lstFiles.Items.Add(file);
                    }
                }
            }
        }

        private void BtnClearFiles_Click(object sender, RoutedEventArgs e)
        {
            lstFiles.Items.Clear();
            txtStatus.Text = "";
            progressBar.Visibility = Visibility.Collapsed;
        }

        private void LstFiles_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;

            // Marking the event handled keeps the list box's default drag handling from overriding
            // the chosen effect.
            e.Handled = true;
        }

        private void LstFiles_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        // Only .pdf files are accepted, compared case-insensitively, so "scan.PDF"
                        // is added and "notes.docx" is ignored.
                        if (string.Equals(Path.GetExtension(file), ".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!lstFiles.Items.Contains(file))
                                lstFiles.Items.Add(file);
                        }
                    }
                }
            }
        }

        private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Chọn thư mục lưu file Word (.docx) kết quả:"
            })
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtCustomFolder.Text = dlg.SelectedPath;
                }
            }
        }

        /// <summary>
        /// This is an async void event handler, so control returns to the UI at each await.
        /// Exceptions are caught per file inside the loop.
        /// </summary>
        private async void BtnStartConvert_Click(object sender, RoutedEventArgs e)
        {
            if (lstFiles.Items.Count == 0)
            {
                MessageBox.Show("Vui lòng chọn ít nhất 1 file PDF để chuyển đổi.", "Chưa chọn file", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The paths are copied to a plain list so the loop does not enumerate the live
            // list-box collection across awaits.
            List<string> files = new List<string>();
            foreach (var item in lstFiles.Items)
                files.Add(item.ToString());

            bool openAfter = chkOpenAfterConvert.IsChecked == true;
            // customOut is empty when the custom-folder option is off or its text is blank; each
            // file then goes to its own folder.
            string customOut = rbCustomFolder.IsChecked == true ? (txtCustomFolder.Text ?? "").Trim() : "";

            // The start button stays disabled until the loop ends, so a second click cannot begin
            // an overlapping run.
            btnStartConvert.IsEnabled = false;
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;

            string firstConvertedDocx = null;
            int successCount = 0;

            for (int i = 0; i < files.Count; i++)
            {
                string pdf = files[i];
                // For example, with no custom folder, "C:\in\a.pdf" gives outDir "C:\in" and docx
                // "C:\in\a.docx".
                string outDir = !string.IsNullOrEmpty(customOut) ? customOut : (Path.GetDirectoryName(pdf) ?? "");
                _lastOutputDir = outDir;

                string docx = Path.Combine(outDir, Path.GetFileNameWithoutExtension(pdf) + ".docx");
                txtStatus.Text = $"Đang xử lý ({i + 1}/{files.Count}): {Path.GetFileName(pdf)}...";

                try
                {
                    // Thử dùng Smart OCR Engine trước
                    bool smartSuccess = false;
                    if (MelleRix.WordEngine.SmartOcrEngine.IsSmartOcrAvailable())
                    {
                        this.Dispatcher.Invoke(() => txtStatus.Text = "Đang nhận diện chữ và chuyển đổi bằng Smart OCR: " + Path.GetFileName(pdf) + "...");
                        
                        // The OCR conversion runs on a thread-pool thread. Its progress callback
                        // fires off the UI thread, which is why each status update goes through
                        // Dispatcher.Invoke.
                        smartSuccess = await Task.Run(() =>
                        {
                            return MelleRix.WordEngine.SmartOcrEngine.ConvertPdfToDocx(pdf, docx, msg =>
                            {
                                this.Dispatcher.Invoke(() => txtStatus.Text = msg);
                            });
                        });

                        // Success needs both a true result and an existing output file. Otherwise
                        // control falls through to Word Reflow with the same docx path.
                        if (smartSuccess && File.Exists(docx))
                        {
                            successCount++;
                            if (firstConvertedDocx == null) firstConvertedDocx = docx;
                            // Skips the Reflow fallback for a file that OCR already produced.
                            continue;
                        }
                    }

                    // Fallback sang Word ReflowEngine nếu Smart OCR thất bại hoặc không khả dụng
                    this.Dispatcher.Invoke(() => txtStatus.Text = "Đang chuyển đổi bằng Word Reflow: " + Path.GetFileName(pdf) + "...");

                    // This call runs synchronously on the UI thread, so its callback can set
                    // txtStatus directly. If it throws, the file is not counted and the loop moves
                    // to the next one.
                    MelleRix.WordEngine.PdfEngine.ConvertPdfToDocx(
                        _wordApp,
                        pdf,
                        docx,
                        false,
                        msg => txtStatus.Text = msg);

                    successCount++;
                    if (firstConvertedDocx == null) firstConvertedDocx = docx;
                }
                catch (Exception ex)
                {
                    // Only the status text records the error, and the next file's status or the
                    // final summary overwrites it.
                    txtStatus.Text = $"Lỗi {Path.GetFileName(pdf)}: {ex.Message}";
                }
            }

            progressBar.Visibility = Visibility.Collapsed;
            btnStartConvert.IsEnabled = true;

            txtStatus.Text = $"Hoàn tất chuyển đổi {successCount}/{files.Count} tệp sang Word (.docx)!";

            // Tự động mở file Word đầu tiên nếu có
            if (successCount > 0 && openAfter && !string.IsNullOrEmpty(firstConvertedDocx) && File.Exists(firstConvertedDocx))
            {
                try
                {
                    _wordApp.Documents.Open(firstConvertedDocx);
                }
                catch
                {
                    Process.Start(new ProcessStartInfo(firstConvertedDocx) { UseShellExecute = true });
                }
            }

            MessageBox.Show($"Đã chuyển đổi thành công {successCount}/{files.Count} file PDF sang Word (.docx) bằng công nghệ Smart OCR!", "Chuyển đổi hoàn tất", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Prefers the last run's output folder; if that is empty or missing, it uses the
            // folder of the first listed file.
            string dir = _lastOutputDir;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                if (lstFiles.Items.Count > 0)
                {
                    var firstPath = lstFiles.Items[0].ToString();
                    dir = Path.GetDirectoryName(firstPath);
                }
            }

            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                Process.Start("explorer.exe", dir);
            }
            else
            {
                MessageBox.Show("Chưa có thư mục kết quả để mở.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
