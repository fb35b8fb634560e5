/*
 * Stand-in for Microsoft Word, the host program the add-in runs in; not Word; no layout.
 * The stand-in's program does Word's part of a session and no more:
 *
 *     mono MelleRix.WordHost.exe FILE [RIBBON_CALLBACK[=VALUE] ...]
 *
 * opens FILE (.txt: one paragraph a line; .docx: see WordFiles), loads the add-in
 * MelleRix.Addin.Addin as Word loads a COM add-in (OfficeHost: connection, task-pane factory,
 * ribbon XML, ribbon load), calls the named ribbon callbacks in order with the control their
 * ribbon element passes (VALUE: a dropDown's item id or index, a toggle's true/false), unloads the
 * add-in and prints the document as text (WordHostPrinter). What the ribbon shows and what each
 * callback did go to stderr. Dialogs are suppressed (SetSuppressDialogs), as in a batch run.
 * Exit code 2 for a wrong command line, 1 when the file can't be opened, 3 when a callback isn't
 * on the ribbon or failed.
 * The objects are plain C# classes implementing the Word interfaces declared in
 * MelleRix.WordEngine/src/Microsoft/Office/Interop/Word; the engine runs on them unchanged.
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
                Console.Error.WriteLine("usage: MelleRix.WordHost.exe FILE [RIBBON_CALLBACK[=VALUE] ...]");
                Console.Error.WriteLine("  Opens FILE (.txt or .docx) in the stand-in Word, starts the V-Format add-in, calls the");
                Console.Error.WriteLine("  ribbon callbacks named (VALUE: a dropDown's item id or index, a toggle's true/false),");
                Console.Error.WriteLine("  and prints the document.");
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

            // Word's part when it loads the COM add-in, then the ribbon callbacks named in args.
            // The add-in reports the errors it catches to Trace; they go to stderr with the rest.
            System.Diagnostics.Trace.Listeners.Add(new AddinTrace(Console.Error));
            int exit = 0;
            AddinSession session = AddinSession.Start(word, Console.Error);
            foreach (string callback in args.Skip(1))
            {
                try
                {
                    session.Invoke(callback);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(callback + ": " + ex.GetType().Name + ": " + ex.Message);
                    exit = 3;
                }
            }
            session.Shutdown();

            Console.Write(WordHostPrinter.Print(doc));
            return exit;
        }
    }
}
