using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine
{
    /// <summary>
    /// In trang lẻ/chẵn hoặc một dải trang qua lệnh PrintOut của Word (in hai mặt thủ công).
    /// </summary>
    public static class PrintEngine
    {
        /// <summary>
        /// Names of the printers installed on this machine, and the default one (null when the
        /// spooler gives none).
        /// </summary>
        public static List<string> GetInstalledPrinters(out string defaultPrinter)
        {
            var printers = new List<string>();
            defaultPrinter = null;
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                printers.Add(name);
            }
            string current = new PrinterSettings().PrinterName;
            if (!string.IsNullOrEmpty(current)) defaultPrinter = current;
            return printers;
        }

        /// <summary>
        /// An empty pages string prints the whole document; otherwise only that range ("1-3,5").
        /// Reverse order is Word's own option, put back after printing. A null or empty printer
        /// prints to Word's active printer.
        /// </summary>
        public static void PrintPages(Document doc, WdPrintOutPages pageType, string pages, int copies, bool reverse, string printer)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            Options options = doc.Application.Options;
            bool oldReverse = options.PrintReverse;
            try
            {
                options.PrintReverse = reverse;
                bool range = !string.IsNullOrEmpty(pages);
                object printerArg = string.IsNullOrEmpty(printer) ? Type.Missing : printer;
                doc.PrintOut(
                    Background: false,
                    Range: range ? WdPrintOutRange.wdPrintRangeOfPages : WdPrintOutRange.wdPrintAllDocument,
                    Copies: Math.Max(1, copies),
                    Pages: range ? pages : Type.Missing,
                    PageType: pageType,
                    ActivePrinter: printerArg);
            }
            finally
            {
                options.PrintReverse = oldReverse;
            }
        }
    }
}
