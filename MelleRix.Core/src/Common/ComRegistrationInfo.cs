using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace MelleRix.Core.Common
{
    /// <summary>
    /// Where the add-in's COM classes belong and how they are written: the machine-wide install
    /// folder, the tokens of this process and of Word, the registry roots, and regasm's CodeBase
    /// form that the registrar writes and the repair compares.
    /// </summary>
    public static class ComRegistrationInfo
    {
        /// <summary>
        /// The machine-scope repair writes InstallDir, ComScope and Version here under HKLM.
        /// </summary>
        private const string ConfigRegistryPath = @"Software\BRIVINEX\MelleRix";
        private const string UacPolicyPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";

        /// <summary>
        /// The folder registered for all accounts (HKLM InstallDir), or null when none is
        /// registered, it no longer exists, or the registry cannot be read.
        /// </summary>
        public static string GetMachineInstallDirectory()
        {
            try
            {
                using (RegistryKey machine = OpenMachineRoot())
                using (RegistryKey config = machine.OpenSubKey(ConfigRegistryPath))
                {
                    string dir = (config?.GetValue("InstallDir") as string)?.Trim();
                    return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? dir : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when this process holds the full administrator token (elevated, or UAC off). Any
        /// failure to read the identity counts as not administrator.
        /// </summary>
        public static bool IsAdministratorToken()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With UAC off (EnableLUA = 0) every program an administrator starts, Word included, gets
        /// the full administrator token; with UAC on Word starts with the filtered one.
        /// </summary>
        public static bool WordRunsWithAdministratorToken()
        {
            return IsUacDisabled() && IsAdministratorToken();
        }

        /// <summary>
        /// COM skips HKCU\Software\Classes for elevated processes, so a Word that runs with the
        /// administrator token finds only the classes registered under HKLM.
        /// </summary>
        public static bool ComIgnoresPerUserClasses()
        {
            return WordRunsWithAdministratorToken();
        }

        private static bool IsUacDisabled()
        {
            try
            {
                using (RegistryKey machine = OpenMachineRoot())
                using (RegistryKey policy = machine.OpenSubKey(UacPolicyPath))
                {
                    // A missing value means UAC is on, Windows' default.
                    return policy?.GetValue("EnableLUA") is int enableLua && enableLua == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the path lies in Program Files (either bitness), the machine-wide install
        /// location; false for an empty or invalid path.
        /// </summary>
        public static bool IsUnderProgramFiles(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                string full = Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                // A 32-bit process sees the x86 folder as ProgramFiles; ProgramW6432 names the
                // 64-bit one.
                string[] roots =
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetEnvironmentVariable("ProgramW6432")
                };
                foreach (string root in roots)
                {
                    if (string.IsNullOrEmpty(root)) continue;
                    string prefix = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// True when this process runs under another account than the one logged on to its session
        /// (e.g. elevated with an administrator's credentials), so its HKCU is not the hive Word
        /// reads. When the session user cannot be read, the accounts are taken to be the same.
        /// </summary>
        public static bool IsRunningAsDifferentUserThanSession()
        {
            string sessionUser = GetSessionUserName();
            if (sessionUser == null) return false;
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    return !string.Equals(identity.Name, sessionUser, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The account logged on to this process's session, as DOMAIN\user, or null when it cannot
        /// be read (no Terminal Services API, as under Mono).
        /// </summary>
        public static string GetSessionUserName()
        {
            try
            {
                string user = QuerySessionString(WtsUserName);
                if (string.IsNullOrEmpty(user)) return null;
                string domain = QuerySessionString(WtsDomainName);
                return string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// HKCU in the native view: callers name the Wow6432Node branches themselves, which a
        /// 32-bit process would otherwise have redirected. The caller disposes the key.
        /// </summary>
        public static RegistryKey OpenUserRoot()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, NativeView);
        }

        /// <summary>
        /// HKLM in the native view, as for OpenUserRoot.
        /// </summary>
        public static RegistryKey OpenMachineRoot()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, NativeView);
        }

        private static RegistryView NativeView
        {
            get { return Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32; }
        }

        /// <summary>
        /// The CodeBase that regasm /codebase writes: file:///C:/dir/file.dll for a drive path,
        /// file://server/share/file.dll for a UNC path, with no escaping. mscoree reads it as a URL,
        /// so a path with '#', '%' or '?' (or one that is not a valid path) cannot be expressed and
        /// throws ArgumentException.
        /// </summary>
        public static string ToRegAsmCodeBase(string path)
        {
            string full;
            try
            {
                full = Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(Unexpressible(path), ex);
            }
            if (full.IndexOfAny(UrlSpecialChars) >= 0)
                throw new ArgumentException(Unexpressible(full));
            string forward = full.Replace('\\', '/');
            return forward.StartsWith("//", StringComparison.Ordinal)
                ? "file:" + forward
                : "file:///" + forward.TrimStart('/');
        }

        /// <summary>
        /// The file path of a CodeBase in the form ToRegAsmCodeBase writes; false for anything that
        /// is not an absolute file URL.
        /// </summary>
        public static bool TryGetPathFromCodeBase(string codeBase, out string path)
        {
            path = null;
            const string scheme = "file://";
            if (string.IsNullOrEmpty(codeBase)
                || !codeBase.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string rest = codeBase.Substring(scheme.Length);
            // "/C:/dir/x.dll" is a drive path (on Unix "/dir/x.dll" is the path itself);
            // "server/share/x.dll" is a UNC path.
            string local = rest.StartsWith("/", StringComparison.Ordinal)
                ? (Path.DirectorySeparatorChar == '\\' ? rest.Substring(1) : rest)
                : "//" + rest;
            local = local.Replace('/', Path.DirectorySeparatorChar);
            try
            {
                if (!Path.IsPathRooted(local)) return false;
                path = Path.GetFullPath(local);
                return true;
            }
            catch
            {
                path = null;
                return false;
            }
        }

        private static readonly char[] UrlSpecialChars = { '#', '%', '?' };

        private static string Unexpressible(string path)
        {
            return "Đường dẫn \"" + path + "\" có ký tự mà đăng ký COM (CodeBase) không biểu diễn được.";
        }

        private const int WtsCurrentSession = -1;
        private const int WtsUserName = 5;
        private const int WtsDomainName = 7;

        private static string QuerySessionString(int infoClass)
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, WtsCurrentSession, infoClass, out IntPtr buffer, out int _))
                return null;
            try
            {
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(
            IntPtr server,
            int sessionId,
            int infoClass,
            out IntPtr buffer,
            out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);
    }
}
