/*
 * Stores license state as string values under two HKEY_CURRENT_USER keys, a modern key and a
 * legacy key under "VB and VBA Program Settings", and reads it back. Most getters try the modern
 * key first and fall back to the legacy one when the value there is missing or empty. The license,
 * offline and purge methods write both copies so either reader sees the same state. Signed
 * responses and pending transfer requests are kept only in the modern key. All access goes through
 * three private helpers that swallow registry exceptions, so reads give empty text and failed
 * writes pass silently.
 */
using System;
using Microsoft.Win32;

namespace MelleRix.License.Storage
{
    public static class RegistryLicenseStorage
    {
        /// <summary>
        /// Set only through UseTestStorage and shared by every later call. While it is null, the
        /// real key paths are used.
        /// </summary>
        private static string _testRegistryRoot;

        internal static void UseTestStorage(string root)
        {
            // Only roots under the fixed test prefix are accepted, and a null root throws. Once a
            // root is set, it can only be replaced by another test root.
            if (root == null || !root.StartsWith(@"Software\MelleRix\Tests\Release228\", StringComparison.Ordinal))
                throw new ArgumentException("Expected an isolated release regression key.");
            _testRegistryRoot = root;
        }

        /// <summary>
        /// With a test root "R", the legacy path becomes "R\Legacy" and the modern path becomes
        /// "R\Modern".
        /// </summary>
        private static string VbaRegistryKey { get { return _testRegistryRoot == null ? @"Software\VB and VBA Program Settings\MelleRix\License" : _testRegistryRoot + @"\Legacy"; } }
        private static string ModernRegistryKey { get { return _testRegistryRoot == null ? @"Software\MelleRix\License" : _testRegistryRoot + @"\Modern"; } }

        public static string GetLicenseKey()
        {
            // An empty modern value counts as missing, so a key blanked in the modern location
            // alone would still be read from the legacy location.
            string value = ReadString(ModernRegistryKey, "LicenseKey");
            if (!string.IsNullOrEmpty(value)) return value;
            return ReadString(VbaRegistryKey, "LicenseKey");
        }

        public static string GetSavedLicenseKey()
        {
            return GetLicenseKey();
        }

        public static void SaveLicenseKey(string licenseKey)
        {
            // Both locations are written so that readers of either key see the same license key.
            WriteString(ModernRegistryKey, "LicenseKey", licenseKey);
            WriteString(VbaRegistryKey, "LicenseKey", licenseKey);
        }

        public static string GetOfflineCode()
        {
            string value = ReadString(ModernRegistryKey, "OfflineCode");
            if (!string.IsNullOrEmpty(value)) return value;
            return ReadString(VbaRegistryKey, "OfflineCode");
        }

        public static bool IsOfflineLicense()
        {
            string val = ReadString(ModernRegistryKey, "IsOffline");
            if (string.IsNullOrEmpty(val)) val = ReadString(VbaRegistryKey, "IsOffline");
            // Only the exact text "1" counts as true. Empty, "0" or any other text gives false.
            return val == "1";
        }

        public static bool IsBlocked()
        {
            string val = ReadString(ModernRegistryKey, "Blocked");
            if (string.IsNullOrEmpty(val)) val = ReadString(VbaRegistryKey, "Blocked");
            return val == "1";
        }

        // Các trường Metadata
        public static string GetCachedStatus()
        {
            string val = ReadString(ModernRegistryKey, "Status");
            if (!string.IsNullOrEmpty(val)) return val;
            return ReadString(VbaRegistryKey, "Status");
        }

        public static string GetCachedPlanType()
        {
            string val = ReadString(ModernRegistryKey, "Type");
            if (!string.IsNullOrEmpty(val)) return val;
            return ReadString(VbaRegistryKey, "Type");
        }

        public static string GetCachedCustomerName()
        {
            string val = ReadString(ModernRegistryKey, "CustomerName");
            if (!string.IsNullOrEmpty(val)) return val;
            return ReadString(VbaRegistryKey, "CustomerName");
        }

        public static string GetCachedExpiresAt()
        {
            string val = ReadString(ModernRegistryKey, "ExpiresAt");
            if (!string.IsNullOrEmpty(val)) return val;
            return ReadString(VbaRegistryKey, "ExpiresAt");
        }

        /// <summary>
        /// A missing or non-numeric value gives 0, the same result as a stored "0".
        /// </summary>
        public static int GetCachedDaysLeft()
        {
            string val = ReadString(ModernRegistryKey, "DaysLeft");
            if (string.IsNullOrEmpty(val)) val = ReadString(VbaRegistryKey, "DaysLeft");
            int d;
            return int.TryParse(val, out d) ? d : 0;
        }

        public static string GetCachedSeal()
        {
            string val = ReadString(ModernRegistryKey, "CacheSeal");
            if (!string.IsNullOrEmpty(val)) return val;
            return ReadString(VbaRegistryKey, "CacheSeal");
        }

        public static DateTime? GetLastVerifiedTime()
        {
            string val = ReadString(ModernRegistryKey, "LastVerifiedAt");
            if (string.IsNullOrEmpty(val)) val = ReadString(VbaRegistryKey, "LastVerifiedAt");
            DateTime time;
            // Parses with the current culture. The value is written by SaveLastVerifiedTime as
            // local time, and an unparsable value gives null.
            return DateTime.TryParse(val, out time) ? time : (DateTime?)null;
        }

        public static void SaveLastVerifiedTime(DateTime time)
        {
            // The timestamp is local wall-clock time without an offset, written to both locations.
            string ts = time.ToString("yyyy-MM-dd HH:mm:ss");
            WriteString(ModernRegistryKey, "LastVerifiedAt", ts);
            WriteString(VbaRegistryKey, "LastVerifiedAt", ts);
        }

        public static void SaveSignedActiveResponse(string json)
        {
            // Kept only in the modern key. A null response is stored as empty text.
            WriteString(ModernRegistryKey, "SignedResponse", json ?? "");
        }

        public static string GetSignedActiveResponse()
        {
            return ReadString(ModernRegistryKey, "SignedResponse");
        }

        public static void SaveLicenseCache(string licKey, string status, string planType, string custName, string expDate, int daysLeft)
        {
            // The key is trimmed and upper-cased before it is written, so "  ab12 " is stored as
            // "AB12".
            string formattedKey = (licKey ?? "").Trim().ToUpperInvariant();
            
            SaveLicenseKey(formattedKey);
            WriteString(ModernRegistryKey, "Status", status);
            // A null plan type is stored as "yearly".
            WriteString(ModernRegistryKey, "Type", planType ?? "yearly");
            WriteString(ModernRegistryKey, "CustomerName", custName ?? "");
            WriteString(ModernRegistryKey, "ExpiresAt", expDate ?? "");
            WriteString(ModernRegistryKey, "DaysLeft", daysLeft.ToString());
            // An online cache always clears the offline and blocked flags. Any offline code
            // already stored is left in place.
            WriteString(ModernRegistryKey, "IsOffline", "0");
            WriteString(ModernRegistryKey, "Blocked", "0");

            WriteString(VbaRegistryKey, "Status", status);
            WriteString(VbaRegistryKey, "Type", planType ?? "yearly");
            WriteString(VbaRegistryKey, "CustomerName", custName ?? "");
            WriteString(VbaRegistryKey, "ExpiresAt", expDate ?? "");
            WriteString(VbaRegistryKey, "DaysLeft", daysLeft.ToString());
            WriteString(VbaRegistryKey, "IsOffline", "0");
            WriteString(VbaRegistryKey, "Blocked", "0");
            SaveLastVerifiedTime(DateTime.Now);
            // Blanks the seal and the signed response after writing the new metadata. A caller
            // that stores a seal or signed response must do so after this call, or it will be
            // erased.
            WriteString(ModernRegistryKey, "CacheSeal", "");
            WriteString(VbaRegistryKey, "CacheSeal", "");
            WriteString(ModernRegistryKey, "SignedResponse", "");
        }

        public static void SaveOfflineLicense(string licenseKey, string hwid, string offlineCode, string expDate, string planType)
        {
            string formattedKey = (licenseKey ?? "").Trim().ToUpperInvariant();

            SaveLicenseKey(formattedKey);
            // Status is always "ACTIVE", a null plan type becomes "offline", and the customer name
            // is a fixed text. DaysLeft is not written here.
            WriteString(ModernRegistryKey, "Status", "ACTIVE");
            WriteString(ModernRegistryKey, "Type", planType ?? "offline");
            WriteString(ModernRegistryKey, "CustomerName", "Bản quyền Nội bộ (Offline)");
            WriteString(ModernRegistryKey, "ExpiresAt", expDate ?? "");
            WriteString(ModernRegistryKey, "IsOffline", "1");
            WriteString(ModernRegistryKey, "OfflineCode", offlineCode);
            WriteString(ModernRegistryKey, "OfflineHWID", hwid);
            WriteString(ModernRegistryKey, "Blocked", "0");

            WriteString(VbaRegistryKey, "Status", "ACTIVE");
            WriteString(VbaRegistryKey, "Type", planType ?? "offline");
            WriteString(VbaRegistryKey, "CustomerName", "Bản quyền Nội bộ (Offline)");
            WriteString(VbaRegistryKey, "ExpiresAt", expDate ?? "");
            WriteString(VbaRegistryKey, "IsOffline", "1");
            WriteString(VbaRegistryKey, "OfflineCode", offlineCode);
            WriteString(VbaRegistryKey, "OfflineHWID", hwid);
            WriteString(VbaRegistryKey, "Blocked", "0");
            WriteString(ModernRegistryKey, "CacheSeal", "");
            WriteString(VbaRegistryKey, "CacheSeal", "");
            // As in SaveLicenseCache, any earlier seal and signed response are cleared, and the
            // verification time is set to now.
            WriteString(ModernRegistryKey, "SignedResponse", "");
            SaveLastVerifiedTime(DateTime.Now);
        }

        public static void PurgeLicenseCache(string newStatus = "NO_LICENSE", bool clearKey = false)
        {
            // With clearKey set, both license key copies become empty, so GetLicenseKey returns
            // empty text.
            if (clearKey) SaveLicenseKey("");
            // The plan type and the stored offline hardware ID are not reset by a purge.
            WriteString(ModernRegistryKey, "Status", newStatus);
            WriteString(ModernRegistryKey, "CacheSeal", "");
            WriteString(ModernRegistryKey, "SignedResponse", "");
            WriteString(ModernRegistryKey, "CustomerName", "");
            WriteString(ModernRegistryKey, "ExpiresAt", "");
            WriteString(ModernRegistryKey, "DaysLeft", "0");
            WriteString(ModernRegistryKey, "IsOffline", "0");
            WriteString(ModernRegistryKey, "OfflineCode", "");

            WriteString(VbaRegistryKey, "Status", newStatus);
            WriteString(VbaRegistryKey, "CacheSeal", "");
            WriteString(VbaRegistryKey, "CustomerName", "");
            WriteString(VbaRegistryKey, "ExpiresAt", "");
            WriteString(VbaRegistryKey, "DaysLeft", "0");
            WriteString(VbaRegistryKey, "IsOffline", "0");
            WriteString(VbaRegistryKey, "OfflineCode", "");

            // The match is ordinal and case-sensitive. "LOCKED" or "DEVICE_TRANSFERRED" sets
            // Blocked to "1", while "NO_LICENSE" sets it to "0". A null status is written as empty
            // text first and then throws here.
            if (newStatus.Contains("LOCK") || newStatus.Contains("BLOCK") || newStatus.Contains("REVOK") || newStatus.Contains("TRANSF"))
            {
                WriteString(ModernRegistryKey, "Blocked", "1");
                WriteString(VbaRegistryKey, "Blocked", "1");
            }
            else
            {
                WriteString(ModernRegistryKey, "Blocked", "0");
                WriteString(VbaRegistryKey, "Blocked", "0");
            }
        }

        /// <summary>
        /// Stores the request ID (null becomes empty) and the current UTC time in round-trip "o"
        /// format, only in the modern key.
        /// </summary>
        public static void SavePendingTransferRequest(string requestId) { WriteString(ModernRegistryKey, "TransferRequestId", requestId ?? ""); WriteString(ModernRegistryKey, "TransferRequestAt", DateTime.UtcNow.ToString("o")); }
        public static string GetPendingTransferRequestId() { return ReadString(ModernRegistryKey, "TransferRequestId"); }
        /// <summary>
        /// RoundtripKind keeps the "Z" marker from the "o" format, so the value comes back as UTC.
        /// A missing or bad value gives null.
        /// </summary>
        public static DateTime? GetPendingTransferRequestTimeUtc() { DateTime at; return DateTime.TryParse(ReadString(ModernRegistryKey, "TransferRequestAt"), null, System.Globalization.DateTimeStyles.RoundtripKind, out at) ? at.ToUniversalTime() : (DateTime?)null; }
        /// <summary>
        /// Deletes the two values instead of blanking them. A missing key or value is ignored.
        /// </summary>
        public static void ClearPendingTransferRequest() { DeleteValue(ModernRegistryKey, "TransferRequestId"); DeleteValue(ModernRegistryKey, "TransferRequestAt"); }
        /// <summary>
        /// The "DEVICE_TRANSFERRED" status sets Blocked because it contains "TRANSF". The pending
        /// request is then removed.
        /// </summary>
        public static void MarkDeviceTransferred() { PurgeLicenseCache("DEVICE_TRANSFERRED"); ClearPendingTransferRequest(); }
        /// <summary>
        /// Both checks are needed: the blocked flag and a status equal to "DEVICE_TRANSFERRED",
        /// ignoring case.
        /// </summary>
        public static bool IsMarkedTransferred() { return IsBlocked() && string.Equals(GetCachedStatus(), "DEVICE_TRANSFERRED", StringComparison.OrdinalIgnoreCase); }

        public static void ClearLicense()
        {
            // Clears the key and sets Blocked to "0", because "NO_LICENSE" matches none of the
            // blocking words.
            PurgeLicenseCache("NO_LICENSE", true);
        }

        private static string ReadString(string subKey, string valueName)
        {
            try
            {
                // A missing subkey leaves key null, so the method returns empty text.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        object val = key.GetValue(valueName);
                        // Any stored value type is turned into text and trimmed, so a stored " 1 "
                        // reads as "1".
                        if (val != null) return val.ToString().Trim();
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it if needed. A null value is stored as empty
        /// text, and any exception is swallowed, so a failed write leaves no sign.
        /// </summary>
        private static void WriteString(string subKey, string valueName, string value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
                {
                    if (key != null) key.SetValue(valueName, value ?? "", RegistryValueKind.String);
                }
            }
            catch { }
        }

        private static void DeleteValue(string subKey, string valueName)
        {
            try
            {
                // Opened for writing. Passing false to DeleteValue makes a missing value a no-op.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null) key.DeleteValue(valueName, false);
                }
            }
            catch { }
        }
    }
}
