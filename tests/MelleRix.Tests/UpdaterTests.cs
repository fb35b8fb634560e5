/*
 * Exercises the updater and repair services against throwaway folders from TestHome. Install tests
 * build a zip from text entries, hash it, and drive UpdateService through lock, backup, pending
 * mark, extraction and completion, then compare whole-folder snapshots taken before and after.
 * Other tests check that a URL off the allowed host is refused before any folder is made, that the
 * per-user Word registry repair touches only its own entries, that codebase URIs round-trip, and
 * that a temporary updater copy resolves its install folder when run from its own folder.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using MelleRix.Core.Common;
using MelleRix.Updater.Services;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace MelleRix.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Ensure runs before each one.
        /// </summary>
        public UpdaterTests() { TestHome.Ensure(); }

        [Fact]
        public void AnUpdateFromALocalPackageInstallsItAndKeepsTheUserPresets()
        {
            string target = InstalledCopy();
            string zip = Package(("MelleRix.Core.dll", "new core"), ("templates/Mau_01.docx", "new template"), ("user_presets.json", "{\"shipped\":true}"));

            Install(zip, Sha256(zip), target);

            Assert.Equal("new core", File.ReadAllText(Path.Combine(target, "MelleRix.Core.dll")));
            Assert.Equal("new template", File.ReadAllText(Path.Combine(target, "templates", "Mau_01.docx")));
            // The package ships its own user_presets.json, yet the installed text survives, so
            // extraction must leave that file alone.
            Assert.Equal("{\"mine\":true}", File.ReadAllText(Path.Combine(target, "user_presets.json")));
            // CompleteTransaction must clear the pending marker, or the next start would try to
            // recover.
            Assert.False(UpdateService.HasPendingTransaction(target));
        }

        [Theory]
        [InlineData("docs/readme.txt", "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
        [InlineData("../outside.txt", null)]
        public void ARefusedPackageChangesNoFile(string secondEntry, string? wrongSha256)
        {
            string target = InstalledCopy();
            string zip = Package(("MelleRix.Core.dll", "new core"), (secondEntry, "payload"));
            string before = Snapshot(target);

            // This calls the extraction alone, with no backup, so the refusal has to come before
            // any entry is written.
            Assert.Throws<SecurityException>(() => UpdateService.ExtractAndOverwrite(zip, target, wrongSha256 ?? Sha256(zip)));

            Assert.Equal(before, Snapshot(target));
            // The traversal entry must not have landed beside the target either.
            Assert.False(File.Exists(Path.Combine(target, "..", "outside.txt")));
        }

        [Fact]
        public void AFailedExtractionIsRolledBack()
        {
            string target = InstalledCopy();
            // A folder where the package has a file: writing that entry fails after the first two.
            Directory.CreateDirectory(Path.Combine(target, "conflict"));
            File.WriteAllText(Path.Combine(target, "conflict", "kept.txt"), "kept");
            string before = Snapshot(target);
            string zip = Package(("MelleRix.Core.dll", "new core"), ("added.txt", "added"), ("conflict", "file"));

            // Entries are written in package order, so the core and added.txt are written before
            // "conflict" fails against the existing folder.
            Assert.ThrowsAny<Exception>(() => Install(zip, Sha256(zip), target));
            Assert.True(UpdateService.HasPendingTransaction(target));
            Assert.True(UpdateService.RecoverPendingTransaction(target));

            // Equal snapshots mean the new core was restored and added.txt removed.
            Assert.Equal(before, Snapshot(target));
            Assert.False(UpdateService.HasPendingTransaction(target));
        }

        /// <summary>
        /// Each URL breaks one rule: another host, the allowed name used as a prefix of a longer
        /// domain, plain http, a non-default port, or user info.
        /// </summary>
        [Theory]
        [InlineData("https://example.com/MelleRix.zip")]
        [InlineData("https://brivinex.com.example.net/MelleRix.zip")]
        [InlineData("http://brivinex.com/MelleRix.zip")]
        [InlineData("https://brivinex.com:8443/MelleRix.zip")]
        [InlineData("https://user@brivinex.com/MelleRix.zip")]
        public void ADownloadOffTheAllowedHostIsRefusedBeforeConnecting(string url)
        {
            string destination = Path.Combine(TestHome.NewFolder("download"), "package", "update.zip");

            Assert.Throws<SecurityException>(() => UpdateService.DownloadPackage(url, destination));

            // The folder is made just before the request, so it shows none was made.
            Assert.False(Directory.Exists(Path.GetDirectoryName(destination)));
        }

        [Fact]
        public void TheUserScopeRepairWritesTheWordKeyAndRemovesOnlyItsOwnDisabledItems()
        {
            string appDir = TestHome.NewFolder("app");
            File.WriteAllText(Path.Combine(appDir, "MelleRix.Addin.dll"), "");
            const string resiliency = @"Software\Microsoft\Office\16.0\Word\Resiliency\";
            using (RegistryKey disabled = Registry.CurrentUser.CreateSubKey(resiliency + "DisabledItems"))
            {
                // Both records point at mscoree.dll and differ only in name, so removal must match
                // on the add-in name rather than the path.
                disabled.SetValue("7A3C1F02", DisabledItem(@"C:\Windows\System32\mscoree.dll", "mellerix.addin"), RegistryValueKind.Binary);
                disabled.SetValue("12AB34CD", DisabledItem(@"C:\Windows\System32\mscoree.dll", "other.connect"), RegistryValueKind.Binary);
            }
            using (RegistryKey crashing = Registry.CurrentUser.CreateSubKey(resiliency + "CrashingAddinList"))
            {
                crashing.SetValue("MelleRix.Addin", 1, RegistryValueKind.DWord);
                crashing.SetValue("Other.Connect", 1, RegistryValueKind.DWord);
            }

            // The test treats a null result as a repair that succeeded.
            Assert.Null(RepairService.RunUserScopeRepair(appDir));

            using (RegistryKey addin = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Word\Addins\MelleRix.Addin"))
            {
                // LoadBehavior 3 tells Office to load the add-in at startup.
                Assert.Equal(3, addin.GetValue("LoadBehavior"));
                Assert.Equal("V-Format 2.3.1", addin.GetValue("FriendlyName"));
            }
            using (RegistryKey disabled = Registry.CurrentUser.OpenSubKey(resiliency + "DisabledItems"))
            {
                Assert.DoesNotContain("7A3C1F02", disabled.GetValueNames());
                Assert.Contains("12AB34CD", disabled.GetValueNames());
            }
            using (RegistryKey crashing = Registry.CurrentUser.OpenSubKey(resiliency + "CrashingAddinList"))
                Assert.Equal(new[] { "Other.Connect" }, crashing.GetValueNames());
        }

        [Theory]
        [InlineData("MelleRix")]
        [InlineData("Nguyễn Văn A (x86)")]
        public void ACodeBaseRoundTripsItsPath(string folder)
        {
            string root = TestHome.NewFolder("codebase");
            string dll = Path.Combine(root, folder, "MelleRix.Addin.dll");

            string codeBase = ComRegistrationInfo.ToRegAsmCodeBase(dll);

            Assert.Equal("file:///" + dll.Replace('\\', '/').TrimStart('/'), codeBase);
            Assert.True(ComRegistrationInfo.TryGetPathFromCodeBase(codeBase, out string path));
            Assert.Equal(dll, path);
            // A path containing '#', which marks a fragment in a URI, must be refused.
            Assert.Throws<ArgumentException>(() => ComRegistrationInfo.ToRegAsmCodeBase(Path.Combine(root, "C#", "MelleRix.Addin.dll")));
        }

        [Fact]
        public void TheUpdaterCopyTheAddinStartsLoadsItsServicesFromItsOwnFolder()
        {
            string copy = MelleRix.Addin.UpdaterLauncher.PrepareTemporaryCopy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelleRix.Updater.exe"));
            // A one-line program beside the copy makes the updater's first service call (MainWindow's)
            // in a process of its own, with the copy's folder as base, as the add-in starts it.
            string probe = Path.Combine(Path.GetDirectoryName(copy), "probe.exe");
            CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { copy }, probe) { GenerateExecutable = true },
                "class Probe { static void Main() { System.Console.Write(MelleRix.Updater.Services.UpdateService.ResolveInstallDirectory()); } }");
            Assert.Empty(compiled.Errors);

            // The probe runs through mono, so this test needs mono on the PATH.
            using (Process run = Process.Start(new ProcessStartInfo("mono", "\"" + probe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!)
            {
                string output = run.StandardOutput.ReadToEnd(), error = run.StandardError.ReadToEnd();
                run.WaitForExit();
                // The error output becomes the failure message.
                Assert.True(run.ExitCode == 0, error);
                Assert.NotEmpty(output);
            }
        }

        /// <summary>The window's steps once Word has closed (MainWindow.StartUpdateProcess).</summary>
        private static void Install(string zip, string sha256, string target)
        {
            // The backup lives inside the transaction directory, where recovery looks for it.
            string backupDir = Path.Combine(UpdateService.GetTransactionDirectory(target), "backup");
            using (UpdateService.AcquireUpdateLock(target))
            {
                UpdateService.BackupFiles(target, backupDir);
                // The pending mark is set only after the backup is complete, so any pending
                // transaction has a full backup to restore.
                UpdateService.MarkTransactionPending(target);
                UpdateService.ExtractAndOverwrite(zip, target, sha256, null, backupDir);
                UpdateService.CompleteTransaction(target);
            }
        }

        private static string InstalledCopy()
        {
            string target = TestHome.NewFolder("MelleRix");
            // This stands for an installed copy: an old core plus the user's own presets, which
            // the install test expects to survive.
            File.WriteAllText(Path.Combine(target, "MelleRix.Core.dll"), "old core");
            File.WriteAllText(Path.Combine(target, "user_presets.json"), "{\"mine\":true}");
            return target;
        }

        private static string Package(params (string Name, string Text)[] entries)
        {
            string zip = Path.Combine(TestHome.NewFolder("package"), "update.zip");
            // The archive owns the FileStream and closes it when disposed, so the zip is complete
            // before it is hashed.
            using (ZipArchive archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            {
                foreach (var (name, text) in entries)
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                        writer.Write(text);
            }
            return zip;
        }

        private static string Sha256(string file)
        {
            using (SHA256 sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }

        private static string Snapshot(string dir)
        {
            // Each line is a relative path, '=' and the file's text, sorted ordinally. Folders
            // with no files don't appear, so an empty folder left behind would not show.
            return string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => f.Substring(dir.Length) + "=" + File.ReadAllText(f)));
        }

        /// <summary>A DisabledItems record: type, byte lengths of path and name, then both in UTF-16.</summary>
        private static byte[] DisabledItem(string path, string name)
        {
            // Each string gets a NUL terminator, so a length counts it.
            // "C:\Windows\System32\mscoree.dll" has 31 characters, giving (31+1)*2 = 64 bytes, and
            // "mellerix.addin" gives 30.
            byte[] text = Encoding.Unicode.GetBytes(path + "\0" + name + "\0");
            // The type 1 and both lengths are written as 4-byte ints in the machine's byte order,
            // ahead of the UTF-16 text.
            return BitConverter.GetBytes(1)
                .Concat(BitConverter.GetBytes((path.Length + 1) * 2))
                .Concat(BitConverter.GetBytes((name.Length + 1) * 2))
                .Concat(text).ToArray();
        }
    }
}
