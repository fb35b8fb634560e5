/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * The stand-in's program does Word's part of a session and no more:
 *
 *     mono MelleRix.WordHost.exe FILE [RIBBON_CALLBACK ...]
 *
 * opens FILE (.txt: one paragraph a line; .docx: see WordFiles) and prints the document as text
 * (WordHostPrinter). Exit code 2 for a wrong command line, 1 when the file can't be opened.
 * The objects are plain C# classes implementing the Word interfaces declared in
 * 001_MelleRixWordEngine/src/Microsoft/Office/Interop/Word; the engine runs on them unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length < 1 || args[0] == "--help" || args[0] == "-h")
            {
                Console.Error.WriteLine("usage: MelleRix.WordHost.exe FILE [RIBBON_CALLBACK ...]");
                Console.Error.WriteLine("  Opens FILE (.txt or .docx) in the stand-in Word and prints it.");
                return 2;
            }

            var word = new WordApplication();
            Document doc;
            try
            {
                object file = Path.GetFullPath(args[0]);
                doc = word.Documents.Open(ref file);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Can't open " + args[0] + ": " + ex.Message);
                return 1;
            }

            // ---- the add-in's session goes here (issue 7) ----
            // Word's part when it loads the COM add-in, in this order: create MelleRix.Addin.Addin;
            // SetSuppressDialogs(true); OnConnection(word, ext_cm_Startup, null, ref custom);
            // CTPFactoryAvailable(null: the stand-in has no task pane factory); OnStartupComplete;
            // GetCustomUI("Microsoft.Word.Document"); Ribbon_OnLoad(ribbon); then each callback named
            // in args.Skip(1), called with the control its ribbon button passes; then
            // OnBeginShutdown(ref custom) and OnDisconnection(ext_dm_HostShutdown, ref custom).
            string[] callbacks = args.Skip(1).ToArray();
            if (callbacks.Length > 0)
                Console.Error.WriteLine("Ribbon callbacks are not run yet (the add-in start comes with issue 7): " + string.Join(", ", callbacks));

            Console.Write(WordHostPrinter.Print(doc));
            return 0;
        }
    }
}
