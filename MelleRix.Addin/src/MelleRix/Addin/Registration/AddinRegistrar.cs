/*
 * Writes and removes the per-user registry entries that let Word load the add-in: COM class
 * registrations for the add-in and its task-pane control, and a Word add-in key. Registration
 * writes both COM classes under Software\Classes in the current user hive, repeats them under the
 * Wow6432Node subtree on 64-bit Windows, and then adds the Word key. Unregistration deletes the
 * same keys in reverse order. Both public methods catch every exception, trace it and return
 * false, so callers learn of a failure only through the result.
 */
using System;
using Microsoft.Win32;

namespace MelleRix.Addin.Registration
{
    public static class AddinRegistrar
    {
        public const string AddinProgId = "MelleRix.Addin";
        /// <summary>
        /// This CLSID and ProgID identify the add-in class, and the Word key below is named after
        /// the same ProgID.
        /// </summary>
        public const string AddinClsid = "{7F28B490-A833-4F85-B2A8-3E2A398246E1}";
        public const string AddinClass = "MelleRix.Addin.Addin";
        public const string ControlProgId = "MelleRix.Addin.TaskPaneControl";
        /// <summary>
        /// These equal the Guid and ProgId attributes declared on TaskPaneControl, so the two must
        /// change together.
        /// </summary>
        public const string ControlClsid = "{6B68585D-7BF3-4C0E-9214-B9FD286E9CD5}";
        public const string ControlClass = "MelleRix.Addin.TaskPaneControl";

        public const string FriendlyName = "V-Format 2.0.4";
        public const string Description = "V-Format 2.0.4 - Chuẩn hóa thể thức văn bản hành chính, Đảng bộ và Quân đội";

        /// <summary>
        /// Đăng ký per-user (HKCU) không cần admin — dùng codebase trỏ trực tiếp file DLL.
        /// </summary>
        public static bool RegisterPerUser(string assemblyLocation = null)
        {
            try
            {
                // With no path given, the DLL that holds this code is registered.
                if (string.IsNullOrEmpty(assemblyLocation))
                    assemblyLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;

                string fullName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
                string codebaseUri = new Uri(assemblyLocation).ToString();

                // 1. Add-in COM class
                RegisterComClass(Registry.CurrentUser, AddinClsid, AddinProgId, AddinClass, fullName, codebaseUri);

                // 2. TaskPane UserControl COM class
                RegisterComClass(Registry.CurrentUser, ControlClsid, ControlProgId, ControlClass, fullName, codebaseUri);

                // Also register under Wow6432Node on 64-bit systems
                if (Environment.Is64BitOperatingSystem)
                {
                    RegisterComClassWow64(Registry.CurrentUser, AddinClsid, AddinProgId, AddinClass, fullName, codebaseUri);
                    RegisterComClassWow64(Registry.CurrentUser, ControlClsid, ControlProgId, ControlClass, fullName, codebaseUri);
                }

                // 3. Word Addins Registration
                using (var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\Word\\Addins\\MelleRix.Addin"))
                {
                    if (key != null)
                    {
                        key.SetValue("FriendlyName", FriendlyName, RegistryValueKind.String);
                        key.SetValue("Description", Description, RegistryValueKind.String);
                        // LoadBehavior 3 asks Word to load the add-in at startup and marks it as
                        // loaded. CommandLineSafe 0 marks it as not safe to load from the command
                        // line.
                        key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                        key.SetValue("CommandLineSafe", 0, RegistryValueKind.DWord);
                    }
                }

                // An exception at any step skips the rest, and keys already written stay in place.
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("RegisterPerUser Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gỡ đăng ký per-user (HKCU).
        /// </summary>
        public static bool UnregisterPerUser()
        {
            try
            {
                // Remove Word Addins registration
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Office\\Word\\Addins\\MelleRix.Addin", false);

                UnregisterComClass(Registry.CurrentUser, AddinClsid, AddinProgId);
                UnregisterComClass(Registry.CurrentUser, ControlClsid, ControlProgId);
                
                if (Environment.Is64BitOperatingSystem)
                {
                    UnregisterComClassWow64(Registry.CurrentUser, AddinClsid, AddinProgId);
                    UnregisterComClassWow64(Registry.CurrentUser, ControlClsid, ControlProgId);
                }

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("UnregisterPerUser Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the two halves COM needs to find a managed class. The first maps the ProgID to
        /// the CLSID under Software\Classes\progId. The second maps the CLSID to the runtime shim,
        /// class name, assembly and code base under Software\Classes\CLSID\clsid. The ProgId subkey
        /// links the CLSID back to its ProgID.
        /// </summary>
        private static void RegisterComClass(RegistryKey root, string clsid, string progId, string className, string assemblyFullName, string codebaseUri)
        {
            using (RegistryKey progIdKey = root.CreateSubKey("Software\\Classes\\" + progId))
            {
                if (progIdKey != null)
                {
                    progIdKey.SetValue("", className);
                    using (RegistryKey cls = progIdKey.CreateSubKey("CLSID")) { if (cls != null) cls.SetValue("", clsid); }
                }
            }
            using (RegistryKey clsidKey = root.CreateSubKey("Software\\Classes\\CLSID\\" + clsid))
            {
                if (clsidKey != null)
                {
                    clsidKey.SetValue("", className);
                    using (RegistryKey inproc = clsidKey.CreateSubKey("InprocServer32"))
                    {
                        if (inproc != null)
                        {
                            // mscoree.dll is the .NET shim loaded as the in-process server, and it
                            // reads Class, Assembly, RuntimeVersion and CodeBase to find and load
                            // the managed class.
                            inproc.SetValue("", "mscoree.dll");
                            // Both lets the object be created in either a single-threaded or a
                            // multithreaded apartment.
                            inproc.SetValue("ThreadingModel", "Both");
                            inproc.SetValue("Class", className);
                            inproc.SetValue("Assembly", assemblyFullName);
                            // v4.0.30319 selects the .NET 4 runtime, which .NET Framework 4.8 runs
                            // on.
                            inproc.SetValue("RuntimeVersion", "v4.0.30319");
                            inproc.SetValue("CodeBase", codebaseUri);
                        }
                    }
                    using (RegistryKey pk = clsidKey.CreateSubKey("ProgId")) { if (pk != null) pk.SetValue("", progId); }
                }
            }
        }

        /// <summary>
        /// Removes both key trees written by RegisterComClass, and missing keys are ignored.
        /// </summary>
        private static void UnregisterComClass(RegistryKey root, string clsid, string progId)
        {
            root.DeleteSubKeyTree("Software\\Classes\\" + progId, false);
            root.DeleteSubKeyTree("Software\\Classes\\CLSID\\" + clsid, false);
        }

        /// <summary>
        /// Identical to RegisterComClass, except that every path sits under
        /// Software\Classes\Wow6432Node.
        /// </summary>
        private static void RegisterComClassWow64(RegistryKey root, string clsid, string progId, string className, string assemblyFullName, string codebaseUri)
        {
            using (RegistryKey progIdKey = root.CreateSubKey("Software\\Classes\\Wow6432Node\\" + progId))
            {
                if (progIdKey != null)
                {
                    progIdKey.SetValue("", className);
                    using (RegistryKey cls = progIdKey.CreateSubKey("CLSID")) { if (cls != null) cls.SetValue("", clsid); }
                }
            }
            using (RegistryKey clsidKey = root.CreateSubKey("Software\\Classes\\Wow6432Node\\CLSID\\" + clsid))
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
                            inproc.SetValue("RuntimeVersion", "v4.0.30319");
                            inproc.SetValue("CodeBase", codebaseUri);
                        }
                    }
                    using (RegistryKey pk = clsidKey.CreateSubKey("ProgId")) { if (pk != null) pk.SetValue("", progId); }
                }
            }
        }

        /// <summary>
        /// Counterpart of UnregisterComClass for the Wow6432Node paths.
        /// </summary>
        private static void UnregisterComClassWow64(RegistryKey root, string clsid, string progId)
        {
            root.DeleteSubKeyTree("Software\\Classes\\Wow6432Node\\" + progId, false);
            root.DeleteSubKeyTree("Software\\Classes\\Wow6432Node\\CLSID\\" + clsid, false);
        }
    }
}
