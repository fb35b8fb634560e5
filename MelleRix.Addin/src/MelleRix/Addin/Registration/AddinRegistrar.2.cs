/*
 * Writes and removes the per-user COM registration for the add-in class and its task-pane control,
 * plus the Word Addins key, under HKEY_CURRENT_USER. RegisterDualHive, and RegisterPerUser, which
 * forwards to it, work out the assembly path, full name and codebase. RegisterToRoot then writes
 * both COM classes and the Word Addins key, repeating each under Wow6432Node paths on a 64-bit OS.
 * UnregisterPerUser deletes the same set of keys. Every key is built from the constants at the
 * top, so they must stay equal to the COM attributes on the classes they describe.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using MelleRix.Core.Common;

namespace MelleRix.Addin.Registration
{
    public static class AddinRegistrar
    {
        /// <summary>
        /// The add-in's ProgId, CLSID and class name go into both the ProgID key and the CLSID key,
        /// so the three must stay consistent with each other.
        /// </summary>
        public const string AddinProgId = "MelleRix.Addin";
        public const string AddinClsid = "{7F28B490-A833-4F85-B2A8-3E2A398246E1}";
        public const string AddinClass = "MelleRix.Addin.Addin";

        /// <summary>
        /// These equal the Guid and ProgId attributes on TaskPaneControl; changing one side without
        /// the other leaves the registry pointing at a CLSID the class no longer exposes.
        /// </summary>
        public const string ControlProgId = "MelleRix.Addin.TaskPaneControl";
        public const string ControlClsid = "{6B68585D-7BF3-4C0E-9214-B9FD286E9CD5}";
        public const string ControlClass = "MelleRix.Addin.TaskPaneControl";

        /// <summary>
        /// FriendlyName and Description become the values stored on the Word Addins key by
        /// SetAddinRegistration.
        /// </summary>
        public const string FriendlyName = "V-Format 2.3.1";
        public const string Description = "V-Format 2.3.1 - Chuẩn hóa thể thức văn bản hành chính, Đảng bộ và Quân đội";

        private static readonly string[] OfficeVersions = { "16.0", "15.0", "14.0", "12.0", "11.0" };

        /// <summary>
        /// Names the version subkey under InprocServer32; it is a fixed constant and is not read
        /// from the running assembly.
        /// </summary>
        private const string AssemblyVersionString = "2.0.1.0";
        /// <summary>
        /// The CLR version string stored as RuntimeVersion, which tells mscoree.dll to load the
        /// assembly with the .NET Framework 4 runtime.
        /// </summary>
        private const string RuntimeVersion = "v4.0.30319";

        /// <summary>
        /// Checks whether the current Windows identity belongs to the built-in Administrators role;
        /// any exception while reading the identity gives false rather than propagating.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// A null or empty path falls back to the executing assembly's location, but the assembly
        /// name always comes from the executing assembly. Any exception is traced and turned into
        /// false, and keys written before the failure stay in place.
        /// </summary>
        public static bool RegisterDualHive(string assemblyLocation = null)
        {
            try
            {
                if (string.IsNullOrEmpty(assemblyLocation)) assemblyLocation = Assembly.GetExecutingAssembly().Location;
                string assemblyFullName = Assembly.GetExecutingAssembly().FullName;
                // The CodeBase value is derived from the path by
                // ComRegistrationInfo.ToRegAsmCodeBase.
                string codebaseUri = ComRegistrationInfo.ToRegAsmCodeBase(assemblyLocation);

                // Only HKEY_CURRENT_USER is written here, a hive the current user can modify
                // without elevation.
                RegisterToRoot(Registry.CurrentUser, assemblyFullName, codebaseUri);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("RegisterDualHive Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Forwards to RegisterDualHive with the same optional path.
        /// </summary>
        public static bool RegisterPerUser(string assemblyLocation = null)
        {
            return RegisterDualHive(assemblyLocation);
        }

        /// <summary>
        /// The 64-bit checks test the operating system, not the process, so a 32-bit process on
        /// 64-bit Windows still writes both the plain paths and the Wow6432Node paths.
        /// </summary>
        private static void RegisterToRoot(RegistryKey root, string assemblyFullName, string codebaseUri)
        {
            RegisterComClass(root, AddinClsid, AddinProgId, AddinClass, assemblyFullName, codebaseUri);
            RegisterComClass(root, ControlClsid, ControlProgId, ControlClass, assemblyFullName, codebaseUri);

            if (Environment.Is64BitOperatingSystem)
            {
                RegisterComClassWow64(root, AddinClsid, AddinProgId, AddinClass, assemblyFullName, codebaseUri);
                RegisterComClassWow64(root, ControlClsid, ControlProgId, ControlClass, assemblyFullName, codebaseUri);
            }

            SetAddinRegistration(root, @"Software\Microsoft\Office\Word\Addins\MelleRix.Addin");
            if (Environment.Is64BitOperatingSystem)
            {
                SetAddinRegistration(root, @"Software\Wow6432Node\Microsoft\Office\Word\Addins\MelleRix.Addin");
            }
        }

        /// <summary>
        /// CreateSubKey opens an existing key or creates a new one, so registering again overwrites
        /// the four values instead of failing. A null key skips the writes silently.
        /// </summary>
        private static void SetAddinRegistration(RegistryKey root, string subkey)
        {
            using (RegistryKey key = root.CreateSubKey(subkey))
            {
                if (key != null)
                {
                    key.SetValue("FriendlyName", FriendlyName, RegistryValueKind.String);
                    key.SetValue("Description", Description, RegistryValueKind.String);
                    key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                    key.SetValue("CommandLineSafe", 0, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Removes the Word Addins keys first and the COM class keys after them. Each delete
        /// ignores a missing key and swallows its own errors, so one failure does not stop the
        /// rest. The method returns true unless something outside those guards throws.
        /// </summary>
        public static bool UnregisterPerUser()
        {
            try
            {
                RegistryKey[] roots = { Registry.CurrentUser };
                foreach (var root in roots)
                {
                    try { root.DeleteSubKeyTree(@"Software\Microsoft\Office\Word\Addins\MelleRix.Addin", false); } catch { }
                    if (Environment.Is64BitOperatingSystem)
                    {
                        try { root.DeleteSubKeyTree(@"Software\Wow6432Node\Microsoft\Office\Word\Addins\MelleRix.Addin", false); } catch { }
                    }

                    UnregisterComClass(root, AddinClsid, AddinProgId);
                    UnregisterComClass(root, ControlClsid, ControlProgId);
                    if (Environment.Is64BitOperatingSystem)
                    {
                        UnregisterComClassWow64(root, AddinClsid, AddinProgId);
                        UnregisterComClassWow64(root, ControlClsid, ControlProgId);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("UnregisterPerUser Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the ProgID key, whose default value is the class name and whose CLSID subkey
        /// holds clsid. It then writes the CLSID key, whose InprocServer32 names mscoree.dll;
        /// mscoree.dll reads Class, Assembly, RuntimeVersion and CodeBase to find and create the
        /// managed type. Any CreateSubKey that returns null skips its part without an error.
        /// </summary>
        private static void RegisterComClass(RegistryKey root, string clsid, string progId, string className, string assemblyFullName, string codebaseUri)
        {
            using (RegistryKey progKey = root.CreateSubKey(@"Software\Classes\" + progId))
            {
                if (progKey != null)
                {
                    progKey.SetValue("", className);
                    using (RegistryKey clsidSubKey = progKey.CreateSubKey("CLSID"))
                    {
                        if (clsidSubKey != null) clsidSubKey.SetValue("", clsid);
                    }
                }
            }

            using (RegistryKey clsidKey = root.CreateSubKey(@"Software\Classes\CLSID\" + clsid))
            {
                if (clsidKey != null)
                {
                    clsidKey.SetValue("", className);
                    using (RegistryKey inproc = clsidKey.CreateSubKey("InprocServer32"))
                    {
                        if (inproc != null)
                        {
                            // mscoree.dll, the CLR shim, acts as the in-process server, and
                            // ThreadingModel Both lets COM create the object in either a
                            // single-threaded or a multithreaded apartment.
                            inproc.SetValue("", "mscoree.dll");
                            inproc.SetValue("ThreadingModel", "Both");
                            inproc.SetValue("Class", className);
                            inproc.SetValue("Assembly", assemblyFullName);
                            inproc.SetValue("RuntimeVersion", RuntimeVersion);
                            inproc.SetValue("CodeBase", codebaseUri);
                            // Repeats the same four values under the version-named subkey.
                            using (var ver = inproc.CreateSubKey(AssemblyVersionString))
                            {
                                if (ver != null)
                                {
                                    ver.SetValue("Class", className);
                                    ver.SetValue("Assembly", assemblyFullName);
                                    ver.SetValue("RuntimeVersion", RuntimeVersion);
                                    ver.SetValue("CodeBase", codebaseUri);
                                }
                            }
                        }
                    }
                    // The ProgId subkey maps the CLSID back to its ProgID, which together with the
                    // CLSID subkey above links the two in both directions.
                    using (RegistryKey sub = clsidKey.CreateSubKey("ProgId"))
                    {
                        if (sub != null) sub.SetValue("", progId);
                    }
                    // Creates the key and disposes its handle at once; only the key's existence is
                    // recorded, with no values in it.
                    using (clsidKey.CreateSubKey(@"Implemented Categories\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}")) { }
                }
            }
        }

        /// <summary>
        /// Removes the ProgID and CLSID trees; a missing key is ignored and other errors are
        /// swallowed so the caller can continue.
        /// </summary>
        private static void UnregisterComClass(RegistryKey root, string clsid, string progId)
        {
            try { root.DeleteSubKeyTree(@"Software\Classes\" + progId, false); } catch { }
            try { root.DeleteSubKeyTree(@"Software\Classes\CLSID\" + clsid, false); } catch { }
        }

        /// <summary>
        /// Writes the same layout as RegisterComClass, but under Software\Classes\Wow6432Node.
        /// </summary>
        private static void RegisterComClassWow64(RegistryKey root, string clsid, string progId, string className, string assemblyFullName, string codebaseUri)
        {
            using (RegistryKey progKey = root.CreateSubKey(@"Software\Classes\Wow6432Node\" + progId))
            {
                if (progKey != null)
                {
                    progKey.SetValue("", className);
                    using (RegistryKey clsidSubKey = progKey.CreateSubKey("CLSID"))
                    {
                        if (clsidSubKey != null) clsidSubKey.SetValue("", clsid);
                    }
                }
            }

            using (RegistryKey clsidKey = root.CreateSubKey(@"Software\Classes\Wow6432Node\CLSID\" + clsid))
            {
                if (clsidKey != null)
                {
                    clsidKey.SetValue("", className);
                    using (RegistryKey inproc = clsidKey.CreateSubKey("InprocServer32"))
                    {
                        if (inproc != null)
                        {
                            inproc.SetValue("", "mscoree.dll");
                            inproc.SetValue("ThreadingModel", "Both");
                            inproc.SetValue("Class", className);
                            inproc.SetValue("Assembly", assemblyFullName);
                            inproc.SetValue("RuntimeVersion", RuntimeVersion);
                            inproc.SetValue("CodeBase", codebaseUri);
                            using (var ver = inproc.CreateSubKey(AssemblyVersionString))
                            {
                                if (ver != null)
                                {
                                    ver.SetValue("Class", className);
                                    ver.SetValue("Assembly", assemblyFullName);
                                    ver.SetValue("RuntimeVersion", RuntimeVersion);
                                    ver.SetValue("CodeBase", codebaseUri);
                                }
                            }
                        }
                    }
                    using (RegistryKey sub = clsidKey.CreateSubKey("ProgId"))
                    {
                        if (sub != null) sub.SetValue("", progId);
                    }
                    using (clsidKey.CreateSubKey(@"Implemented Categories\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}")) { }
                }
            }
        }

        /// <summary>
        /// Removes the Wow6432Node copies with the same ignore-and-continue rule as
        /// UnregisterComClass.
        /// </summary>
        private static void UnregisterComClassWow64(RegistryKey root, string clsid, string progId)
        {
            try { root.DeleteSubKeyTree(@"Software\Classes\Wow6432Node\" + progId, false); } catch { }
            try { root.DeleteSubKeyTree(@"Software\Classes\Wow6432Node\CLSID\" + clsid, false); } catch { }
        }
    }
}
