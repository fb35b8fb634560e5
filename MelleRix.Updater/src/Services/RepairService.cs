/*
 * Repairs Word's link to the add-in by rewriting registry data for the current account. It clears
 * the add-in's own entries from Word's resiliency lists, sets the Word add-in load key, and writes
 * COM registrations for the add-in class and its task pane control. It also deletes an old startup
 * template and then checks the result. RunUserScopeRepair does only the per-user steps and returns
 * null on success or a message otherwise. RunFullRepair reports six numbered steps, registers COM
 * machine-wide or per-user as UsesMachineScope decides, and ends with VerifyAddinStatus. In both
 * methods all precondition checks run before the first registry write, and Word must be closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using MelleRix.Core.Common;

namespace MelleRix.Updater.Services
{
    /// <summary>
    /// Khôi phục tích hợp V-Format khi menu/thẻ biến mất hoặc Word vô hiệu hóa tiện ích.
    /// Build lại idempotent toàn bộ cấu hình COM và Word cho tài khoản hiện tại.
    /// </summary>
    public static class RepairService
    {
        /// <summary>
        /// WriteComClass writes these ProgIDs, CLSIDs and class names, CheckComClass compares
        /// against them with ordinal equality, and UnregisterComClasses deletes keys by the same
        /// names, so one edit here changes all three paths together.
        /// </summary>
        private const string AddinProgId = "MelleRix.Addin";
        private const string AddinClsid = "{7F28B490-A833-4F85-B2A8-3E2A398246E1}";
        private const string AddinClass = "MelleRix.Addin.Addin";
        private const string ControlProgId = "MelleRix.Addin.TaskPaneControl";
        private const string ControlClsid = "{6B68585D-7BF3-4C0E-9214-B9FD286E9CD5}";
        private const string ControlClass = "MelleRix.Addin.TaskPaneControl";
        private const string FriendlyName = "V-Format 2.3.1";
        private const string Description = "V-Format 2.3.1 - Chuẩn hóa thể thức văn bản hành chính, Đảng bộ và Quân đội";
        /// <summary>
        /// This string names the versioned InprocServer32 subkey and also appears as the Version
        /// inside AssemblyFullName; both are written and later compared verbatim.
        /// </summary>
        private const string AssemblyVersionString = "2.0.1.0";
        private const string AssemblyFullName = "MelleRix.Addin, Version=2.0.1.0, Culture=neutral, PublicKeyToken=null";
        private const string RuntimeVersion = "v4.0.30319";
        private const string AddinAssemblyName = "MelleRix.Addin.dll";
        /// <summary>
        /// Word add-in key carrying LoadBehavior. On 64-bit Windows the Wow6432Node variant is
        /// written as well.
        /// </summary>
        private const string AddinLoadKey = @"Software\Microsoft\Office\Word\Addins\MelleRix.Addin";
        private const string AddinLoadKeyWow6432 = @"Software\Wow6432Node\Microsoft\Office\Word\Addins\MelleRix.Addin";
        /// <summary>
        /// Written only under the machine root during a machine-scope full repair, with InstallDir,
        /// ComScope and Version values.
        /// </summary>
        private const string ConfigRegistryPath = @"Software\BRIVINEX\MelleRix";
        private const string ProductVersion = "2.3.1";

        /// <summary>
        /// Checks the current process token for the built-in Administrators role. Any exception
        /// while reading the identity is treated as not being an administrator.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Machine-wide COM registration is used when ComRegistrationInfo reports that per-user
        /// classes are ignored, or when the install directory is under Program Files. Otherwise the
        /// classes go under the user's own Software\Classes.
        /// </summary>
        public static bool UsesMachineScope(string appDir)
        {
            return ComRegistrationInfo.ComIgnoresPerUserClasses()
                || ComRegistrationInfo.IsUnderProgramFiles(appDir);
        }

        /// <summary>
        /// Only Program Files installs run without elevation need an administrator here.
        /// RunFullRepair separately refuses the other machine-scope case, where the install sits
        /// outside Program Files.
        /// </summary>
        public static bool RequiresAdministrator(string appDir)
        {
            return ComRegistrationInfo.IsUnderProgramFiles(appDir) && !IsAdministrator();
        }

        /// <summary>
        /// Per-user part of the repair. It returns null on success and otherwise a user-facing
        /// message, leaving the registry untouched. A null, empty or missing appDir falls back to
        /// UpdateService.ResolveInstallDirectory.
        /// </summary>
        public static string RunUserScopeRepair(string appDir)
        {
            if (string.IsNullOrEmpty(appDir) || !Directory.Exists(appDir))
                appDir = UpdateService.ResolveInstallDirectory();
            if (!File.Exists(Path.Combine(appDir, AddinAssemblyName)))
                return "Không tìm thấy " + AddinAssemblyName + ". Vui lòng cài lại V-Format; chưa thay đổi cấu hình Word.";
            if (ComRegistrationInfo.IsRunningAsDifferentUserThanSession())
                return "Hãy mở công cụ bằng chính tài khoản đang dùng Word; chưa thay đổi cấu hình Word.";
            if (IsWordRunning())
                return "Vui lòng lưu tài liệu và đóng Microsoft Word trước khi sửa lỗi V-Format.";
            // Resiliency entries are cleared before the load key is set. For machine-scope
            // installs, per-user COM copies are then deleted because the merged class view prefers
            // HKCU entries, which would override the machine-wide registration.
            CleanDisabledItems();
            ConfigureWordAddinRegistration();
            if (UsesMachineScope(appDir))
            {
                using (RegistryKey user = ComRegistrationInfo.OpenUserRoot())
                    UnregisterComClasses(user);
            }
            return null;
        }

        /// <summary>
        /// Looks for any process named WINWORD and disposes every returned Process object before
        /// reporting the result.
        /// </summary>
        private static bool IsWordRunning()
        {
            Process[] processes = Process.GetProcessesByName("WINWORD");
            bool running = processes.Length > 0;
            foreach (Process process in processes) process.Dispose();
            return running;
        }

        /// <summary>
        /// Convenience overload meaning the per-user part has not been done by an earlier,
        /// unelevated run.
        /// </summary>
        public static bool RunFullRepair(string appDir, Action<string> onStatus, out string resultSummary)
        {
            return RunFullRepair(appDir, onStatus, false, out resultSummary);
        }

        /// <summary>
        /// Full repair. resultSummary is set on every return path. The result is true only when
        /// verification passes and, if the tool runs as a different account than the session,
        /// userScopeDone is set. onStatus may be null; otherwise it receives one "[n/6]" message
        /// per step.
        /// </summary>
        public static bool RunFullRepair(string appDir, Action<string> onStatus, bool userScopeDone, out string resultSummary)
        {
            int step = 0;
            const int total = 6;
            List<RegistryKey> roots = null;
            // Same fallback as RunUserScopeRepair when appDir is unusable.
            if (string.IsNullOrEmpty(appDir) || !Directory.Exists(appDir)) appDir = UpdateService.ResolveInstallDirectory();

            string dllPath = Path.Combine(appDir, AddinAssemblyName);
            bool addinExists = File.Exists(dllPath);
            if (!addinExists)
            {
                resultSummary = "Không tìm thấy " + AddinAssemblyName + ". Vui lòng cài lại V-Format; chưa thay đổi cấu hình Word.";
                return false;
            }
            string codebaseUri;
            // ToRegAsmCodeBase can reject the DLL path with an ArgumentException, whose message
            // becomes the start of the summary; nothing has been written yet.
            try { codebaseUri = ComRegistrationInfo.ToRegAsmCodeBase(dllPath); }
            catch (ArgumentException error)
            {
                resultSummary = error.Message + " Vui lòng cài lại V-Format vào thư mục khác; chưa thay đổi cấu hình Word.";
                return false;
            }
            bool machineScope = UsesMachineScope(appDir);
            // UsesMachineScope is true while the folder is not under Program Files only when
            // per-user classes are ignored. Machine registration of a per-user folder is refused,
            // and the user is asked to reinstall into Program Files.
            if (machineScope && !ComRegistrationInfo.IsUnderProgramFiles(appDir))
            {
                resultSummary = "Máy đang tắt UAC và Word chạy bằng quyền quản trị nên Word bỏ qua đăng ký theo người dùng. "
                    + "V-Format đang nằm ở " + appDir + ". Vui lòng chạy bộ cài V-Format mới nhất bằng tài khoản này để cài vào Program Files; chưa thay đổi cấu hình Word.";
                return false;
            }
            // Machine scope writes under the machine root, so an unelevated process stops here.
            if (machineScope && !IsAdministrator())
            {
                resultSummary = "Cần chạy \"Khắc phục lỗi không thấy MelleRix trong Word\" bằng quyền quản trị (Run as administrator) để đăng ký V-Format cho mọi tài khoản trên máy; chưa thay đổi cấu hình Word.";
                return false;
            }

            step++;
            if (onStatus != null) onStatus(string.Format("[{0}/{1}] Kiểm tra Microsoft Word đã đóng...", step, total));
            if (IsWordRunning())
            {
                resultSummary = "Vui lòng lưu tài liệu và đóng Microsoft Word trước khi sửa lỗi V-Format.";
                return false;
            }
            // When the process runs as a different account than the logged-on session, its HKCU is
            // not Word's hive. Every per-user step below is then skipped through
            // sessionIsUserScope.
            bool sessionIsMachineAdmin = ComRegistrationInfo.IsRunningAsDifferentUserThanSession();
            // Máy tắt UAC + chuột phải Run as administrator cùng user: HKCU của tiến trình đã là HKCU của Word.
            bool sessionIsUserScope = !sessionIsMachineAdmin;
            // A per-user install can only be repaired from the session account, because its COM
            // registration lives in that account's hive.
            if (sessionIsMachineAdmin && !machineScope)
            {
                resultSummary = "Hãy mở công cụ bằng chính tài khoản đang dùng Word để khôi phục bản cài riêng; chưa thay đổi cấu hình Word.";
                return false;
            }

            // Steps 2 and 3 still report progress when skipped, so the counter always reaches 6.
            step++;
            if (onStatus != null) onStatus(string.Format("[{0}/{1}] Khôi phục mục V-Format bị Word vô hiệu hóa...", step, total));
            // Chỉ an toàn khi đang dùng HKCU thật (người dùng bình thường hoặc admin cùng phiên với Word).
            if (sessionIsUserScope) CleanDisabledItems();

            step++;
            if (onStatus != null) onStatus(string.Format("[{0}/{1}] Kích hoạt tự nạp khi khởi động (LoadBehavior = 3)...", step, total));
            if (sessionIsUserScope) ConfigureWordAddinRegistration();

            step++;
            if (onStatus != null) onStatus(string.Format("[{0}/{1}] Khôi phục đăng ký COM ({2})...", step, total, machineScope ? "HKLM - phạm vi máy" : "HKCU - người dùng hiện tại"));
            // Machine scope: register both classes under the machine root and record the install
            // folder. GetFullPath plus TrimEnd turns, for example, "C:\Program Files\X\" into
            // "C:\Program Files\X". Per-user copies are then removed only when this HKCU belongs
            // to Word's user.
            if (machineScope)
            {
                using (RegistryKey machine = ComRegistrationInfo.OpenMachineRoot())
                {
                    RegisterComClasses(machine, codebaseUri);
                    using (RegistryKey cfg = machine.CreateSubKey(ConfigRegistryPath))
                    {
                        cfg.SetValue("InstallDir", Path.GetFullPath(appDir).TrimEnd('\\'), RegistryValueKind.String);
                        cfg.SetValue("ComScope", "Machine", RegistryValueKind.String);
                        cfg.SetValue("Version", ProductVersion, RegistryValueKind.String);
                    }
                }
                if (sessionIsUserScope)
                {
                    using (RegistryKey user = ComRegistrationInfo.OpenUserRoot())
                        UnregisterComClasses(user);
                }
            }
            else if (sessionIsUserScope)
            {
                // Per-user scope: register into each HKCU view from GetRootHives. The finally
                // block disposes every opened view even when a registration throws.
                roots = GetRootHives();
                try
                {
                    foreach (RegistryKey root in roots)
                        RegisterComClasses(root, codebaseUri);
                }
                finally
                {
                    foreach (RegistryKey r in roots) r.Dispose();
                }
            }

            // Legacy template removal uses this process's AppData folder, so it runs only when
            // that folder belongs to Word's user.
            step++;
            if (onStatus != null) onStatus(string.Format("[{0}/{1}] Dọn dẹp tàn dư template cũ...", step, total));
            if (sessionIsUserScope) CleanLegacyFiles();

            step++;
            if (onStatus != null) onStatus(string.Format("[{0}/{1}] Xác thực đăng ký và tạo thử COM...", step, total));
            // When this HKCU is not Word's, verification skips the LoadBehavior check.
            bool verified = VerifyAddinStatus(machineScope, codebaseUri, !sessionIsUserScope, out resultSummary);
            // Running as another account always adds a note naming the session owner. Unless the
            // per-user part was done earlier (userScopeDone), the method returns false even if
            // verification passed.
            if (sessionIsMachineAdmin)
            {
                string ownerName = ComRegistrationInfo.GetSessionUserName() ?? "đang đăng nhập";
                if (userScopeDone)
                {
                    resultSummary += "\nPhần dành riêng cho tài khoản " + ownerName + " đã được thực hiện trước khi cấp quyền quản trị.";
                    return verified;
                }
                resultSummary += "\nCông cụ đang chạy bằng tài khoản quản trị khác với tài khoản " + ownerName
                    + " nên chưa khôi phục phần riêng của tài khoản này. Hãy mở \"Khắc phục lỗi không thấy MelleRix trong Word\""
                    + " từ menu Start bằng chính tài khoản " + ownerName + " (không chuột phải Run as administrator); khi được hỏi quyền, nhập mật khẩu quản trị.";
                return false;
            }
            return verified;
        }

        /// <summary>
        /// Opens HKCU in the 64-bit and 32-bit views on 64-bit Windows, or only the 32-bit view
        /// otherwise. The caller owns and must dispose the keys. If opening fails partway, the keys
        /// already opened are disposed and the exception is rethrown.
        /// </summary>
        private static List<RegistryKey> GetRootHives()
        {
            List<RegistryKey> roots = new List<RegistryKey>();
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    roots.Add(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64));
                    roots.Add(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32));
                }
                else
                    roots.Add(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32));
                return roots;
            }
            catch
            {
                foreach (RegistryKey root in roots) root.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Office version keys searched when clearing Word's resiliency lists, newest first.
        /// </summary>
        private static readonly string[] OfficeVersions = { "16.0", "15.0", "14.0", "12.0", "11.0" };

        /// <summary>Chỉ xóa giá trị tên V-Format trong DisabledItems/CrashingAddinList của Word, giữ add-in khác.</summary>
        private static void CleanDisabledItems()
        {
            // Worked count on 64-bit Windows: 2 views × 5 versions × 2 prefixes × 2 lists gives 40
            // RemoveOwnValues calls. On 32-bit Windows: 1 × 5 × 1 × 2 gives 10.
            List<RegistryKey> roots = GetRootHives();
            try
            {
                foreach (RegistryKey root in roots)
                    foreach (string ver in OfficeVersions)
                    {
                        string[] bases = Environment.Is64BitOperatingSystem
                            ? new[] { @"Software\Microsoft\Office\", @"Software\Wow6432Node\Microsoft\Office\" }
                            : new[] { @"Software\Microsoft\Office\" };
                        foreach (string prefix in bases)
                            foreach (string sub in new[] { "DisabledItems", "CrashingAddinList" })
                                OfficeResiliencyCleanup.RemoveOwnValues(root,
                                    prefix + ver + @"\Word\Resiliency\" + sub);
                    }
            }
            finally
            {
                foreach (RegistryKey r in roots) r.Dispose();
            }
        }

        /// <summary>
        /// On 64-bit Windows each of the two HKCU views receives both the normal and the
        /// Wow6432Node load key, giving four writes. On 32-bit Windows there is one write.
        /// </summary>
        private static void ConfigureWordAddinRegistration()
        {
            List<RegistryKey> roots = GetRootHives();
            try
            {
                foreach (RegistryKey root in roots)
                {
                    SetAddinValues(root, AddinLoadKey);
                    if (Environment.Is64BitOperatingSystem)
                        SetAddinValues(root, AddinLoadKeyWow6432);
                }
            }
            finally
            {
                foreach (RegistryKey r in roots) r.Dispose();
            }
        }

        /// <summary>
        /// LoadBehavior 3 is the value step 3 announces as loading at startup, and CommandLineSafe
        /// is set to 0. If CreateSubKey returns null, the exception is not caught anywhere in this
        /// class, so it reaches the caller of the repair method.
        /// </summary>
        private static void SetAddinValues(RegistryKey root, string subkey)
        {
            using (RegistryKey addinKey = root.CreateSubKey(subkey))
            {
                if (addinKey == null) throw new InvalidOperationException("Chưa ghi được cấu hình Word cho tài khoản này.");
                addinKey.SetValue("FriendlyName", FriendlyName, RegistryValueKind.String);
                addinKey.SetValue("Description", Description, RegistryValueKind.String);
                addinKey.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                addinKey.SetValue("CommandLineSafe", 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Each root gets both classes under Software\Classes and, on 64-bit Windows, also under
        /// Software\Classes\Wow6432Node, giving two or four class registrations.
        /// </summary>
        private static void RegisterComClasses(RegistryKey root, string codebaseUri)
        {
            WriteComClass(root, @"Software\Classes", AddinClsid, AddinProgId, AddinClass, codebaseUri);
            WriteComClass(root, @"Software\Classes", ControlClsid, ControlProgId, ControlClass, codebaseUri);

            if (Environment.Is64BitOperatingSystem)
            {
                WriteComClass(root, @"Software\Classes\Wow6432Node", AddinClsid, AddinProgId, AddinClass, codebaseUri);
                WriteComClass(root, @"Software\Classes\Wow6432Node", ControlClsid, ControlProgId, ControlClass, codebaseUri);
            }
        }

        /// <summary>Xóa ProgID/CLSID của V-Format ở cả nhánh thường lẫn Wow6432Node của gốc đã cho.</summary>
        private static void UnregisterComClasses(RegistryKey root)
        {
            // DeleteSubKeyTree with throwOnMissingSubKey false ignores keys that are already
            // absent, so repeated runs succeed. Only the ProgID and CLSID keys of the two classes
            // are removed.
            string[] bases = Environment.Is64BitOperatingSystem
                ? new[] { @"Software\Classes", @"Software\Classes\Wow6432Node" }
                : new[] { @"Software\Classes" };
            foreach (string b in bases)
            {
                string[] paths =
                {
                    b + @"\" + AddinProgId,
                    b + @"\" + ControlProgId,
                    b + @"\CLSID\" + AddinClsid,
                    b + @"\CLSID\" + ControlClsid,
                };
                foreach (string path in paths)
                    root.DeleteSubKeyTree(path, false);
            }
        }

        /// <summary>
        /// Writes the ProgID key (default value is the class name, CLSID subkey holds the GUID) and
        /// the CLSID key. The CLSID key gets an InprocServer32 that loads mscoree.dll, a versioned
        /// copy of the assembly metadata, a ProgId subkey and a category key. Exceptions are only
        /// traced, so a failed write surfaces later as a problem reported by CheckComClass.
        /// </summary>
        private static void WriteComClass(RegistryKey root, string baseClassesKey, string clsid, string progId, string className, string codebaseUri)
        {
            try
            {
                using (RegistryKey pk = root.CreateSubKey(baseClassesKey + @"\" + progId))
                {
                    if (pk != null)
                    {
                        pk.SetValue(string.Empty, className);
                        using (RegistryKey clsidSub = pk.CreateSubKey("CLSID"))
                            if (clsidSub != null) clsidSub.SetValue(string.Empty, clsid);
                    }
                }
                using (RegistryKey ck = root.CreateSubKey(baseClassesKey + @"\CLSID\" + clsid))
                {
                    if (ck != null)
                    {
                        ck.SetValue(string.Empty, className);
                        using (RegistryKey ips = ck.CreateSubKey("InprocServer32"))
                        {
                            if (ips != null)
                            {
                                ips.SetValue(string.Empty, "mscoree.dll");
                                ips.SetValue("ThreadingModel", "Both");
                                // .NET COM activation needs these mscoree metadata values, not just CodeBase.
                                ips.SetValue("Class", className);
                                ips.SetValue("Assembly", AssemblyFullName);
                                ips.SetValue("RuntimeVersion", RuntimeVersion);
                                ips.SetValue("CodeBase", codebaseUri);
                                // CheckComClass requires this versioned subkey as well, with the
                                // same four values as its parent.
                                using (RegistryKey versioned = ips.CreateSubKey(AssemblyVersionString))
                                {
                                    if (versioned != null)
                                    {
                                        versioned.SetValue("Class", className);
                                        versioned.SetValue("Assembly", AssemblyFullName);
                                        versioned.SetValue("RuntimeVersion", RuntimeVersion);
                                        versioned.SetValue("CodeBase", codebaseUri);
                                    }
                                }
                            }
                        }
                        using (RegistryKey pk2 = ck.CreateSubKey("ProgId")) { if (pk2 != null) pk2.SetValue(string.Empty, progId); }
                        // Creates an empty category key; the using block only disposes the
                        // returned handle.
                        using (ck.CreateSubKey(@"Implemented Categories\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}")) {}
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WriteComClass " + baseClassesKey + " " + clsid + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes one template file from the Word STARTUP folder under this process's roaming
        /// AppData. A missing folder or file is skipped, and any I/O error is swallowed.
        /// </summary>
        private static void CleanLegacyFiles()
        {
            try
            {
                string startupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Word\STARTUP");
                if (Directory.Exists(startupDir))
                {
                    string tpl = Path.Combine(startupDir, "MelleRix_Addin.dotm");
                    if (File.Exists(tpl)) File.Delete(tpl);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a multi-line summary and returns true when the registration matches and the COM
        /// probe either succeeded or is not representative of a normal Word launch.
        /// </summary>
        private static bool VerifyAddinStatus(bool machineScope, string codebaseUri, bool skipUserHive, out string summary)
        {
            List<string> lines = new List<string>();
            // Stays 0 when the key or value is missing or not a DWORD. Only the non-Wow6432 load
            // key in the default view is read.
            int loadBehavior = 0;
            if (!skipUserHive)
            {
                try
                {
                    using (RegistryKey addinKey = Registry.CurrentUser.OpenSubKey(AddinLoadKey))
                    {
                        object value = addinKey == null ? null : addinKey.GetValue("LoadBehavior");
                        if (value is int) loadBehavior = (int)value;
                    }
                }
                catch { }
            }

            List<string> problems = new List<string>();
            // Checks the same kind of root that was written: the machine root for machine scope,
            // the user root otherwise.
            using (RegistryKey root = machineScope ? ComRegistrationInfo.OpenMachineRoot() : ComRegistrationInfo.OpenUserRoot())
            {
                string[] bases = Environment.Is64BitOperatingSystem
                    ? new[] { @"Software\Classes", @"Software\Classes\Wow6432Node" }
                    : new[] { @"Software\Classes" };
                foreach(string b in bases)
                {
                    CheckComClass(root, b, AddinClsid, AddinClass, codebaseUri, problems);
                    CheckComClass(root, b, ControlClsid, ControlClass, codebaseUri, problems);
                }
            }
            string codebasePath;
            // The codebase URI must convert back to a path of an existing file.
            if (!ComRegistrationInfo.TryGetPathFromCodeBase(codebaseUri, out codebasePath) || !File.Exists(codebasePath))
                problems.Add("CodeBase không trỏ tới tệp tồn tại");
            // Example: with skipUserHive false, no registry problems and LoadBehavior 2,
            // loadBehaviorOk and registrationOk are false. The line then shows the mismatch text
            // followed by "LoadBehavior = 2".
            bool loadBehaviorOk = skipUserHive || loadBehavior == 3;
            bool registrationOk = problems.Count == 0 && loadBehaviorOk;
            lines.Add("Đăng ký (" + (machineScope ? "HKLM" : "HKCU") + "): " + (registrationOk
                ? (skipUserHive ? "khớp" : "khớp, LoadBehavior = 3")
                : "CHƯA KHỚP - " + string.Join("; ", problems.ToArray()) + (loadBehaviorOk ? "" : "; LoadBehavior = " + loadBehavior)));
            bool probeOk = false;
            {
                object instance = null;
                try
                {
                    // Activates the add-in class by CLSID in this process's own bitness. On
                    // failure the innermost exception is reported, with its HResult as eight hex
                    // digits.
                    instance = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(AddinClsid), true));
                    probeOk = instance != null;
                    lines.Add("Tạo COM (tiến trình " + (Environment.Is64BitProcess ? "64" : "32") + "-bit): thành công");
                }
                catch (Exception ex)
                {
                    Exception root = ex;
                    while (root.InnerException != null) root = root.InnerException;
                    lines.Add(string.Format("Tạo COM (tiến trình {0}-bit): LỖI 0x{1:X8} {2}", Environment.Is64BitProcess ? "64" : "32", root.HResult, root.Message));
                }
                finally
                {
                    // Releases the runtime callable wrapper at once, so the probe does not keep
                    // the add-in loaded in this process.
                    if (instance != null && System.Runtime.InteropServices.Marshal.IsComObject(instance))
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(instance);
                }
            }
            // An elevated process creating COM objects ignores HKCU classes. In the per-user case,
            // the probe result therefore only counts when the tool is not elevated.
            bool probeRepresentative = machineScope || !IsAdministrator();
            if (!probeRepresentative)
                lines.Add("Ghi chú: công cụ đang chạy nâng quyền nên phép tạo COM bỏ qua HKCU; kết quả trên không đại diện cho Word chạy thường.");
            // The summary always states that Word itself has not been checked.
            lines.Add("Word: chưa xác nhận - hãy mở Word và kiểm tra thẻ V-FORMAT.");
            summary = string.Join("\n", lines.ToArray());
            return registrationOk && (probeOk || !probeRepresentative);
        }

        /// <summary>
        /// For one class under one classes base, both InprocServer32 and its versioned subkey must
        /// exist with Class, Assembly, RuntimeVersion and CodeBase matching exactly. A missing key
        /// adds a "thiếu" problem and any mismatch adds a "sai giá trị" problem, so each class adds
        /// at most two entries per base.
        /// </summary>
        private static void CheckComClass(RegistryKey root, string baseKey, string clsid, string className, string codebaseUri, List<string> problems)
        {
            string[] paths = { baseKey + @"\CLSID\" + clsid + @"\InprocServer32",
                               baseKey + @"\CLSID\" + clsid + @"\InprocServer32\" + AssemblyVersionString };
            foreach (string path in paths)
            {
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    if (key == null) { problems.Add(path + " thiếu"); continue; }
                    if (!string.Equals(key.GetValue("Class") as string, className, StringComparison.Ordinal)
                        || !string.Equals(key.GetValue("Assembly") as string, AssemblyFullName, StringComparison.Ordinal)
                        || !string.Equals(key.GetValue("RuntimeVersion") as string, RuntimeVersion, StringComparison.Ordinal)
                        || !string.Equals(key.GetValue("CodeBase") as string, codebaseUri, StringComparison.Ordinal))
                        problems.Add(path + " sai giá trị");
                }
            }
        }
    }
}
