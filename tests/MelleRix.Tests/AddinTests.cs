/*
 * Runs the add-in inside the hosted WordApplication and checks its behaviour. Most tests write
 * heading lines to a .txt file through Open, open that file, start an AddinSession and then call
 * ribbon callbacks by name through Invoke. They check the values returned, the controls the ribbon
 * invalidated, the printed document or the requests the server received. The constructor gives
 * each test instance its own registry subkey for licence storage, starts the refusing server on a
 * free loopback port and points the client's environment variable at it; Dispose stops the server
 * and puts the earlier value back. The COM test calls the registration functions directly and
 * reads the current user's registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using MelleRix.Addin;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.License.Client;
using MelleRix.License.Storage;
using MelleRix.LicenseServer;
using MelleRix.WordEngine;
using MelleRix.WordHost;
using Microsoft.Office.Interop.Word;
using Microsoft.Win32;
using Xunit;

namespace MelleRix.Tests
{
    /// <summary>
    /// The add-in (MelleRix.Addin) started by the stand-in Word on a document, as Word loads it: connection,
    /// task-pane factory, ribbon XML, ribbon load, then ribbon callbacks (stubs/WordHost,
    /// OfficeHost). The licence client points at the refusing stand-in server, so nothing is ever
    /// licensed. These tests share the process-wide server variable and registry with
    /// LicenseServerTests, so they run in its collection, alone.
    /// </summary>
    [Collection("LicenseServer")]
    public class AddinTests : IDisposable
    {
        /// <summary>
        /// The detection maps these lines to dropdown index 0; the tests below expect 0 after
        /// opening them.
        /// </summary>
        private static readonly string[] Administrative =
            { "UBND TỈNH BẮC NINH", "SỞ TÀI CHÍNH", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", "Độc lập - Tự do - Hạnh phúc", "Số: 12/QĐ-STC", "QUYẾT ĐỊNH", "Về việc giao dự toán ngân sách", "Căn cứ Luật Ngân sách nhà nước;", "Điều 1. Giao dự toán ngân sách năm 2025." };
        /// <summary>
        /// These lines map to index 2, the value checked right after a party file is opened.
        /// </summary>
        private static readonly string[] Party =
            { "ĐẢNG BỘ TỈNH BẮC NINH", "TỈNH ỦY", "*", "ĐẢNG CỘNG SẢN VIỆT NAM", "Số 15-NQ/TU", "NGHỊ QUYẾT", "về công tác cán bộ" };
        /// <summary>
        /// These lines map to index 1.
        /// </summary>
        private static readonly string[] Military =
            { "BỘ QUỐC PHÒNG", "BỘ CHỈ HUY QUÂN SỰ TỈNH", "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", "Độc lập - Tự do - Hạnh phúc", "Số: 25/KH-BCH", "KẾ HOẠCH", "Huấn luyện năm 2025" };

        /// <summary>
        /// Dispose writes this value back; when the variable was unset it is null, and setting an
        /// environment variable to null removes it.
        /// </summary>
        private readonly string? _previousServer;
        private readonly RefusingLicenseServer _server = new RefusingLicenseServer();
        private readonly string _folder;

        public AddinTests()
        {
            TestHome.Ensure();
            // A new GUID per test instance keeps what one test stores, such as the key saved in
            // the gated test, out of every other test's registry subkey.
            RegistryLicenseStorage.UseTestStorage(@"Software\MelleRix\Tests\Release228\Addin" + Guid.NewGuid().ToString("N"));
            _previousServer = Environment.GetEnvironmentVariable(BrivinexClient.ServerVariable);
            // The port is picked before Start, so the server's Url is known only after this call,
            // which is why the variable is set on the next line.
            _server.Start(LicenseServerTests.FreeLoopbackPort());
            Environment.SetEnvironmentVariable(BrivinexClient.ServerVariable, _server.Url);
            _folder = TestHome.NewFolder("addin");
        }

        public void Dispose()
        {
            // The server stops first, then the variable is restored, so no later test reaches this
            // server's Url.
            _server.Stop();
            Environment.SetEnvironmentVariable(BrivinexClient.ServerVariable, _previousServer);
        }

        [Fact]
        public void TheRibbonXmlIsReturnedAndBindsEveryRibbonCallback()
        {
            var word = new WordApplication();
            Open(word, "ribbon.txt", Administrative);

            AddinSession session = AddinSession.Start(word, TextWriter.Null);

            // The XML must parse, and its root must be in the 2009 customUI namespace, or the
            // checks below would run against nothing.
            Assert.False(string.IsNullOrEmpty(session.RibbonXml));
            XDocument ribbon = XDocument.Parse(session.RibbonXml);
            Assert.Equal("http://schemas.microsoft.com/office/2009/07/customui", ribbon.Root!.Name.NamespaceName);
            // Each value of an attribute whose name starts with "on" or "get" (onAction, getLabel
            // and the like) is a callback name the ribbon will look up.
            var bound = ribbon.Descendants().SelectMany(e => e.Attributes())
                .Where(a => a.Name.LocalName.StartsWith("on", StringComparison.Ordinal) || a.Name.LocalName.StartsWith("get", StringComparison.Ordinal))
                .Select(a => a.Value).Distinct().ToList();
            // All public instance method names of the add-in class, including callbacks without
            // the Ribbon_ prefix such as GetTaskPanePressed.
            var offered = typeof(MelleRix.Addin.Addin).GetMethods(BindingFlags.Public | BindingFlags.Instance).Select(m => m.Name).Distinct().ToList();
            var ribbonCallbacks = offered.Where(n => n.StartsWith("Ribbon_", StringComparison.Ordinal)).ToList();

            // This floor stops the two Except checks from passing when the prefix filter finds
            // almost nothing.
            Assert.True(ribbonCallbacks.Count > 140);
            // Every Ribbon_ method is named in the XML, and every name in the XML is a public
            // method; either way a mismatch shows up as a non-empty list.
            Assert.Empty(ribbonCallbacks.Except(bound));
            Assert.Empty(bound.Except(offered));
            var ids = ribbon.Descendants().Select(e => (string?)e.Attribute("id")).ToList();
            Assert.Contains("ddRegulation", ids);
            Assert.Contains("ddPrintLayout", ids);
            Assert.Contains("btnToggleTaskPane", ids);
            // Control ids must be unique: the count of non-null ids equals the count of distinct
            // ones.
            Assert.Equal(ids.Count(i => i != null), ids.Where(i => i != null).Distinct().Count());

            // Ribbon_OnLoad got the ribbon: the start-up detection refreshed the dropdown. No
            // task pane exists here (it hosts WPF), and the start went on without it.
            Assert.Contains("ddRegulation", session.Ribbon.Invalidated);
            // Invoke returns object, so the expected value is boxed false rather than checked with
            // Assert.False.
            Assert.Equal(false, session.Invoke("GetTaskPanePressed"));
        }

        [Fact]
        public void TheRulePackIsDetectedAtStartAndKeptPerDocumentAcrossDocumentChange()
        {
            var word = new WordApplication();
            string party = Open(word, "party.txt", Party);
            AddinSession session = AddinSession.Start(word, TextWriter.Null);

            Assert.Equal(2, session.Invoke("Ribbon_GetDefaultRegulation"));

            // Opening another document raises DocumentChange: the add-in detects the new one and
            // refreshes the dropdown by itself.
            int refreshed = session.Ribbon.Invalidated.Count;
            string military = Open(word, "military.txt", Military);
            Assert.True(session.Ribbon.Invalidated.Count > refreshed);
            Assert.Equal(1, session.Invoke("Ribbon_GetDefaultRegulation"));

            Open(word, "admin.txt", Administrative);
            Assert.Equal(0, session.Invoke("Ribbon_GetDefaultRegulation"));

            // A rooted path with null lines reopens the earlier file unchanged; getting 2 again
            // shows the result is looked up per document, not taken from the last detection.
            Open(word, party, null);
            Assert.Equal(2, session.Invoke("Ribbon_GetDefaultRegulation"));
            Open(word, military, null);
            Assert.Equal(1, session.Invoke("Ribbon_GetDefaultRegulation"));

            // After OnDisconnection the add-in no longer follows Word's documents.
            session.Shutdown();
            // After Shutdown, reopening a document must add nothing to the invalidated list.
            int afterShutdown = session.Ribbon.Invalidated.Count;
            Open(word, party, null);
            Assert.Equal(afterShutdown, session.Ribbon.Invalidated.Count);
        }

        [Fact]
        public void AHandChoiceOfRegulationSticksToItsDocument()
        {
            var word = new WordApplication();
            string party = Open(word, "party.txt", Party);
            AddinSession session = AddinSession.Start(word, TextWriter.Null);
            Assert.Equal(2, session.Invoke("Ribbon_GetDefaultRegulation"));

            // Choosing regTT68 by hand moves the dropdown to index 1, the same index the military
            // heading is detected as.
            session.Invoke("Ribbon_SelectRegulation=regTT68");
            Assert.Equal(1, session.Invoke("Ribbon_GetDefaultRegulation"));

            Open(word, "admin.txt", Administrative);
            Assert.Equal(0, session.Invoke("Ribbon_GetDefaultRegulation"));
            // Back on the party document the index is 1, the hand choice, not the 2 its heading
            // would be detected as.
            Open(word, party, null);
            Assert.Equal(1, session.Invoke("Ribbon_GetDefaultRegulation"));

            // The explicit detection would overwrite it, but it is licence-gated.
            session.Invoke("Ribbon_DetectDocument");
            Assert.Equal(1, session.Invoke("Ribbon_GetDefaultRegulation"));

            // The print-layout choice is kept the same way.
            session.Invoke("Ribbon_SelectPrintLayout=1");
            Assert.Equal(1, session.Invoke("Ribbon_GetDefaultPrintLayout"));
        }

        [Fact]
        public void ALicenceGatedCallbackDoesNothingWhileUnlicensed()
        {
            // With a key saved, the gate asks the (refusing) server each time.
            RegistryLicenseStorage.SaveLicenseKey("VF-ABCD-EFGH-1234");
            var word = new WordApplication();
            Open(word, "gated.txt", Administrative);
            AddinSession session = AddinSession.Start(word, TextWriter.Null);
            Document doc = word.ActiveDocument;
            string before = WordHostPrinter.Print(doc);

            string[] gated =
            {
                "Ribbon_DetectDocument", "Ribbon_InsertQuocHieuAuto", "Ribbon_InsertAdminAgency1", "Ribbon_InsertPartyAgency1",
                "Ribbon_InsertMilitaryAgency1", "Ribbon_InsertTitleQuyetDinh", "Ribbon_InsertSigAuto", "Ribbon_InsertSigSaved1",
                "Ribbon_InsertSigChiBo", "Ribbon_InsertRecSaved1", "Ribbon_InsertDoKhanHoaToc", "Ribbon_InsertTplQuyetDinh"
            };
            foreach (string callback in gated)
            {
                // The count is taken before each call so that each callback on its own must reach
                // the server; a gate that cached the refusal after the first call would fail here.
                int asked = _server.Requests.Count;
                session.Invoke(callback);
                Assert.True(_server.Requests.Count > asked, callback + " did not ask for the licence.");
            }

            // Nothing may change the document text, and no callback may leave a second document
            // open.
            Assert.Equal(before, WordHostPrinter.Print(doc));
            Assert.Equal(1, word.Documents.Count);
            // Every request the server saw was the licence check, and no other endpoint was hit.
            Assert.All(_server.Requests, r => Assert.Equal("POST /api/license/check.php", r));
        }

        [Fact]
        public void UndoStandardizeUndoesTheStandardization()
        {
            var word = new WordApplication();
            Open(word, "undo.txt", Administrative);
            AddinSession session = AddinSession.Start(word, TextWriter.Null);
            Document doc = word.ActiveDocument;
            string before = WordHostPrinter.Print(doc);

            // Behind the gate: the engine call the task pane's standardize makes, on the add-in's
            // document, leaves one undo record.
            FormattingResult result = new WordFormatEngine().StandardizeDocument(doc, RulePackType.ND30_2020, PrintLayoutMode.SingleSided, false, StandardizeOptions.All);
            Assert.True(result.Success, result.Message);
            // Without a visible change, the undo check below would pass even if undo did nothing.
            Assert.NotEqual(before, WordHostPrinter.Print(doc));

            session.Invoke("Ribbon_UndoStandardize");

            // The whole printed document matches its state before standardizing, so the single
            // undo record covered every change.
            Assert.Equal(before, WordHostPrinter.Print(doc));
        }

        [Fact]
        public void ComRegistrationWritesAndRemovesThePerUserKeys()
        {
            Type addin = typeof(MelleRix.Addin.Addin);
            // The "B" format gives the GUID in braces; upper-casing it gives the form the key name
            // is compared in.
            string clsid = addin.GUID.ToString("B").ToUpperInvariant();
            string controlClsid = typeof(TaskPaneControl).GUID.ToString("B").ToUpperInvariant();

            // This writes real keys under HKEY_CURRENT_USER; the unregister call at the end is
            // what removes them.
            MelleRix.Addin.Addin.RegisterFunction(addin);

            using (RegistryKey prog = Registry.CurrentUser.OpenSubKey(@"Software\Classes\MelleRix.Addin"))
            {
                Assert.Equal("MelleRix.Addin.Addin", prog.GetValue(""));
                using (RegistryKey id = prog.OpenSubKey("CLSID")) Assert.Equal(clsid, id.GetValue(""));
            }
            using (RegistryKey inproc = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32"))
            {
                Assert.Equal("mscoree.dll", inproc.GetValue(""));
                Assert.Equal("MelleRix.Addin.Addin", inproc.GetValue("Class"));
                Assert.Equal(addin.Assembly.FullName, inproc.GetValue("Assembly"));
                // CodeBase must be the assembly path in the form the helper builds from Location.
                Assert.Equal(ComRegistrationInfo.ToRegAsmCodeBase(addin.Assembly.Location), inproc.GetValue("CodeBase"));
                Assert.Equal("v4.0.30319", inproc.GetValue("RuntimeVersion"));
                // A subkey named after the assembly version must exist under InprocServer32.
                Assert.Contains(addin.Assembly.GetName().Version!.ToString(), inproc.GetSubKeyNames());
            }
            using (RegistryKey control = Registry.CurrentUser.OpenSubKey(@"Software\Classes\MelleRix.Addin.TaskPaneControl\CLSID"))
                Assert.Equal(controlClsid, control.GetValue(""));
            using (RegistryKey word = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Word\Addins\MelleRix.Addin"))
            {
                Assert.Equal(3, word.GetValue("LoadBehavior"));
                Assert.Equal("V-Format 2.3.1", word.GetValue("FriendlyName"));
            }

            MelleRix.Addin.Addin.UnregisterFunction(addin);

            // After unregistering, each key is gone as a whole, including the CLSID key itself and
            // not just its InprocServer32 subkey.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\MelleRix.Addin"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\MelleRix.Addin.TaskPaneControl"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Word\Addins\MelleRix.Addin"));
        }

        /// <summary>Writes lines as a .txt (when given) and opens it in word; returns its path.</summary>
        private string Open(WordApplication word, string name, string[]? lines)
        {
            // Names returned by earlier calls are rooted and are reused as they are; short names
            // go into this test's own folder.
            string path = Path.IsPathRooted(name) ? name : Path.Combine(_folder, name);
            // With null lines the existing file is opened as it stands, which is how a document is
            // switched back to.
            if (lines != null) File.WriteAllLines(path, lines);
            object file = path;
            // Documents.Open takes the path by ref as an object, matching the interop signature.
            word.Documents.Open(ref file);
            return path;
        }
    }
}
