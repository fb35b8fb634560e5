using System;

namespace MelleRix.WordEngine
{
    /// <summary>
    /// Smart OCR route of the PDF converter. No OCR engine ships with the add-in, so it is never
    /// available and the converter always falls back to Word's PDF Reflow (PdfEngine).
    /// </summary>
    public static class SmartOcrEngine
    {
        public static bool IsSmartOcrAvailable()
        {
            return false;
        }

        /// <summary>
        /// Returns false (nothing converted) while no OCR engine is available.
        /// </summary>
        public static bool ConvertPdfToDocx(string pdfPath, string docxPath, Action<string> onStatus)
        {
            return false;
        }
    }
}
