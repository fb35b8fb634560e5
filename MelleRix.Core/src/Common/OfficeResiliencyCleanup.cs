using System;
using System.Text;
using Microsoft.Win32;

namespace MelleRix.Core.Common
{
    /// <summary>
    /// Word's resiliency lists (Resiliency\DisabledItems, Resiliency\CrashingAddinList) name the
    /// add-ins Word turned off after a crash. Only this add-in's entries are removed.
    /// </summary>
    public static class OfficeResiliencyCleanup
    {
        /// <summary>
        /// The add-in's ProgID, which both lists carry; it also begins the DLL's file name and the
        /// task pane control's ProgID.
        /// </summary>
        private const string OwnName = "MelleRix.Addin";

        /// <summary>
        /// Deletes each value under root\subKeyPath whose name or data names this add-in and keeps
        /// every other value. A missing key is left alone.
        /// </summary>
        public static void RemoveOwnValues(RegistryKey root, string subKeyPath)
        {
            using (RegistryKey key = root.OpenSubKey(subKeyPath, true))
            {
                if (key == null) return;
                foreach (string name in key.GetValueNames())
                {
                    if (NamesAddin(name) || NamesAddin(ValueText(key.GetValue(name))))
                        key.DeleteValue(name, false);
                }
            }
        }

        private static string ValueText(object data)
        {
            // DisabledItems entries are binary records holding UTF-16 strings (path and name);
            // DWORD values carry no text.
            if (data is byte[] bytes) return Encoding.Unicode.GetString(bytes);
            if (data is string[] lines) return string.Join("\n", lines);
            return data as string;
        }

        private static bool NamesAddin(string text)
        {
            return text != null && text.IndexOf(OwnName, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
