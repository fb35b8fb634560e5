using System;
using System.IO;
using Microsoft.Office.Interop.Word;
using Microsoft.Win32;

namespace MelleRix.WordEngine
{
    /// <summary>
    /// Chuyển PDF sang Word bằng tính năng PDF Reflow của chính Word: mở tệp PDF rồi lưu thành .docx.
    /// </summary>
    public static class PdfEngine
    {
        private const string WordOptionsKey = @"Software\Microsoft\Office\16.0\Word\Options";

        /// <summary>
        /// Word asks before converting every PDF; this turns that warning off for the current user.
        /// Any registry failure is ignored and Word simply keeps asking.
        /// </summary>
        public static void EnsurePdfReflowAlertSuppressed()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(WordOptionsKey))
                {
                    if (key != null && !Equals(key.GetValue("DisableConvertPdfWarning"), 1))
                        key.SetValue("DisableConvertPdfWarning", 1, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Word opens the PDF (converting it), saves the result as docxPath and closes it without
        /// touching the PDF. Errors from Word reach the caller.
        /// </summary>
        public static void ConvertPdfToDocx(Application app, string pdfPath, string docxPath, bool visible, Action<string> onStatus)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (!File.Exists(pdfPath)) throw new FileNotFoundException("Không tìm thấy tệp PDF.", pdfPath);

            onStatus?.Invoke("Word đang đọc tệp PDF: " + Path.GetFileName(pdfPath) + "...");
            Document doc = app.Documents.Open(FileName: pdfPath, ConfirmConversions: false, ReadOnly: true,
                AddToRecentFiles: false, Visible: visible);
            try
            {
                onStatus?.Invoke("Đang lưu tệp Word: " + Path.GetFileName(docxPath) + "...");
                doc.SaveAs2(FileName: docxPath, FileFormat: WdSaveFormat.wdFormatXMLDocument, AddToRecentFiles: false);
            }
            finally
            {
                doc.Close(SaveChanges: false);
                Interop.ComReleaser.Release(ref doc);
            }
        }
    }
}
