/*
 * Persists license state as string values under two per-user registry keys: a modern path and a
 * VB/VBA settings path. Public writers set each value under both keys, and readers try the modern
 * key first and fall back to the VBA one. Cached fields such as status, plan and expiry are tied
 * to the machine by a cache seal, a truncated HMAC over the HWID, key, plan and expiry, which
 * VerifyCacheSeal recomputes. Registry errors are swallowed: reads then give an empty string and
 * writes are dropped.
 */
using System;
using Microsoft.Win32;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using MelleRix.License.Hwid;

namespace MelleRix.License.Storage
{
    public static class RegistryLicenseStorage
    {
        /// <summary>
        /// HMAC key used by GenerateCacheSeal.
        /// </summary>
        public const string SecretSalt = "<SECRET_SALT_PLACEHOLDER>";

        /// <summary>
        /// HKCU path used by VBA's SaveSetting and GetSetting, so VBA code reads the same values
        /// this class writes.
        /// </summary>
        private const string VbaRegistryKey = @"Software\VB and VBA Program Settings\MelleRix\License";
        private const string ModernRegistryKey = @"Software\MelleRix\License";

        /// <summary>
        /// An empty modern value falls back to the VBA key, not only a missing one, because
        /// ReadString returns an empty string for both.
        /// </summary>
        public static string GetLicenseKey()
        {
            string key = ReadString(ModernRegistryKey, "LicenseKey");
            if (!string.IsNullOrEmpty(key)) return key;
            return ReadString(VbaRegistryKey, "LicenseKey");
        }

        /// <summary>
        /// Returns exactly what GetLicenseKey returns.
        /// </summary>
        public static string GetSavedLicenseKey()
        {
            return GetLicenseKey();
        }

        /// <summary>
        /// Writes the key as given to both locations; the cache-saving methods below trim and
        /// upper-case it before calling this.
        /// </summary>
        public static void SaveLicenseKey(string licenseKey)
        {
            WriteString(ModernRegistryKey, "LicenseKey", licenseKey);
            WriteString(VbaRegistryKey, "LicenseKey", licenseKey);
        }

        public static string GetOfflineCode()
        {
            string code = ReadString(ModernRegistryKey, "OfflineCode");
            if (!string.IsNullOrEmpty(code)) return code;
            return ReadString(VbaRegistryKey, "OfflineCode");
        }

        /// <summary>
        /// Only the string "1" counts as true; since ReadString trims, surrounding whitespace does
        /// not matter.
        /// </summary>
        public static bool IsOfflineLicense()
        {
            string isOffline = ReadString(ModernRegistryKey, "IsOffline");
            if (string.IsNullOrEmpty(isOffline)) isOffline = ReadString(VbaRegistryKey, "IsOffline");
            return isOffline == "1";
        }

        public static bool IsBlocked()
        {
            string blocked = ReadString(ModernRegistryKey, "Blocked");
            if (string.IsNullOrEmpty(blocked)) blocked = ReadString(VbaRegistryKey, "Blocked");
            return blocked == "1";
        }

        /// <summary>
        /// Each cached getter repeats the modern-then-VBA fallback, so an empty modern value is
        /// treated as absent.
        /// </summary>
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
        /// A missing or non-numeric value becomes 0.
        /// </summary>
        public static int GetCachedDaysLeft()
        {
            string val = ReadString(ModernRegistryKey, "DaysLeft");
            if (string.IsNullOrEmpty(val)) val = ReadString(VbaRegistryKey, "DaysLeft");
            int days;
            return int.TryParse(val, out days) ? days : 0;
        }

        public static string GetCachedSeal()
        {
            string val = ReadString(ModernRegistryKey, "CacheSeal");
            if (!string.IsNullOrEmpty(val)) return val;
            return ReadString(VbaRegistryKey, "CacheSeal");
        }

        /// <summary>
        /// Parses with the current culture the value that SaveLastVerifiedTime writes as yyyy-MM-dd
        /// HH:mm:ss; a missing or unparseable value gives null.
        /// </summary>
        public static DateTime? GetLastVerifiedTime()
        {
            string val = ReadString(ModernRegistryKey, "LastVerifiedAt");
            if (string.IsNullOrEmpty(val)) val = ReadString(VbaRegistryKey, "LastVerifiedAt");
            DateTime time;
            return DateTime.TryParse(val, out time) ? time : (DateTime?)null;
        }

        public static void SaveLastVerifiedTime(DateTime time)
        {
            // A fixed 24-hour, year-first format is used, so the stored text does not depend on
            // the machine's culture.
            string val = time.ToString("yyyy-MM-dd HH:mm:ss");
            WriteString(ModernRegistryKey, "LastVerifiedAt", val);
            WriteString(VbaRegistryKey, "LastVerifiedAt", val);
        }

        /// <summary>
        /// Builds VFLICSEAL|hwid|key|plan|expiry from these pieces: the key keeps only letters and
        /// digits, the plan is lower-cased and defaults to yearly, and the expiry is cut at its
        /// first space. It returns the first 24 upper-case hex characters of the HMAC. It returns
        /// an empty string if the key or HWID is too short or anything throws.
        /// </summary>
        public static string GenerateCacheSeal(string licKey, string planType, string expDate)
        {
            try
            {
                string cleanKey = Regex.Replace((licKey ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
                string cleanHwid = Regex.Replace(HwidGenerator.GetMachineHwid().ToUpperInvariant(), "[^A-Z0-9\\-]", "");
                string cleanPlan = (planType ?? "yearly").Trim().ToLowerInvariant();
                string cleanExp = (expDate ?? "").Trim();
                // Drops any time part, so "2030-12-31 00:00:00" and "2030-12-31" produce the same
                // seal.
                if (cleanExp.Contains(" ")) cleanExp = cleanExp.Split(' ')[0];

                if (cleanKey.Length < 8 || cleanHwid.Length < 4)
                {
                    return string.Empty;
                }
                string payload = string.Format("VFLICSEAL|{0}|{1}|{2}|{3}", cleanHwid, cleanKey, cleanPlan, cleanExp);
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SecretSalt)))
                {
                    byte[] hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                    string fullHash = BitConverter.ToString(hashBytes).Replace("-", "").ToUpperInvariant();
                    return fullHash.Length >= 24 ? fullHash.Substring(0, 24) : fullHash;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Accepts the stored seal if it matches the seal for the given values, the seal with the
        /// expiry's time part removed, or the seal computed with plan yearly. Seals that are empty
        /// or shorter than 16 characters are rejected before any hashing.
        /// </summary>
        public static bool VerifyCacheSeal(string licKey, string planType, string expDate)
        {
            string currentSeal = ReadString(ModernRegistryKey, "CacheSeal");
            if (string.IsNullOrEmpty(currentSeal))
            {
                currentSeal = ReadString(VbaRegistryKey, "CacheSeal");
            }
            if (string.IsNullOrEmpty(currentSeal) || currentSeal.Length < 16) return false;

            string expected = GenerateCacheSeal(licKey, planType, expDate);
            if (string.Equals(currentSeal, expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(expDate) && expDate.Contains(" "))
            {
                string stripped = GenerateCacheSeal(licKey, planType, expDate.Split(' ')[0]);
                if (string.Equals(currentSeal, stripped, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // A seal made for the default plan yearly also passes when the current plan differs;
            // for example, plan "offline" matches a seal made while the plan was null.
            if (!string.IsNullOrEmpty(planType) && !planType.Equals("yearly", StringComparison.OrdinalIgnoreCase))
            {
                string legacyYearly = GenerateCacheSeal(licKey, "yearly", expDate);
                if (string.Equals(currentSeal, legacyYearly, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes an online check's results to both locations, marks the license as online and
        /// unblocked, and stamps LastVerifiedAt with the local time. Only ACTIVE and TRIAL_ACTIVE
        /// get a fresh seal; any other status stores an empty seal, which VerifyCacheSeal then
        /// rejects.
        /// </summary>
        public static void SaveLicenseCache(string licKey, string status, string planType, string custName, string expDate, int daysLeft)
        {
            // The stored key is trimmed and upper-cased, and the same form is passed to
            // GenerateCacheSeal.
            string cleanKey = (licKey ?? "").Trim().ToUpperInvariant();
            SaveLicenseKey(cleanKey);
            WriteString(ModernRegistryKey, "Status", status);
            WriteString(ModernRegistryKey, "Type", planType ?? "yearly");
            WriteString(ModernRegistryKey, "CustomerName", custName ?? "");
            WriteString(ModernRegistryKey, "ExpiresAt", expDate ?? "");
            WriteString(ModernRegistryKey, "DaysLeft", daysLeft.ToString());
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
            
            if (status == "ACTIVE" || status == "TRIAL_ACTIVE")
            {
                string seal = GenerateCacheSeal(cleanKey, planType, expDate);
                WriteString(ModernRegistryKey, "CacheSeal", seal);
                WriteString(VbaRegistryKey, "CacheSeal", seal);
            }
            else
            {
                WriteString(ModernRegistryKey, "CacheSeal", "");
                WriteString(VbaRegistryKey, "CacheSeal", "");
            }
        }

        /// <summary>
        /// Records a verified offline activation: status ACTIVE, IsOffline set to 1, the code and
        /// HWID, a fixed customer-name label and a seal. DaysLeft is not written here, so
        /// GetCachedDaysLeft keeps returning whatever value was stored before.
        /// </summary>
        public static void SaveOfflineLicense(string licenseKey, string hwid, string offlineCode, string expDate, string planType)
        {
            string cleanKey = (licenseKey ?? "").Trim().ToUpperInvariant();
            SaveLicenseKey(cleanKey);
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
            // The seal is always written here; a null plan is stored as Type "offline" but sealed
            // as yearly, which VerifyCacheSeal still matches through its yearly fallback.
            string seal = GenerateCacheSeal(cleanKey, planType, expDate);
            WriteString(ModernRegistryKey, "CacheSeal", seal);
            WriteString(VbaRegistryKey, "CacheSeal", seal);
            SaveLastVerifiedTime(DateTime.Now);
        }

        /// <summary>
        /// Sets Status to newStatus and resets the seal, name, expiry, days left, offline flag and
        /// code in both locations. Type, OfflineHWID and LastVerifiedAt are left untouched, and the
        /// key is blanked only when clearKey is set.
        /// </summary>
        public static void PurgeLicenseCache(string newStatus = "NO_LICENSE", bool clearKey = false)
        {
            if (clearKey) SaveLicenseKey("");
            WriteString(ModernRegistryKey, "Status", newStatus);
            WriteString(ModernRegistryKey, "CacheSeal", "");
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
            // A case-sensitive substring match on the status: for example, KEY_LOCKED,
            // DEVICE_BLOCKED or REVOKED set Blocked to 1, and any other status resets it to 0.
            if (newStatus.Contains("LOCK") || newStatus.Contains("BLOCK") || newStatus.Contains("REVOK"))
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
        /// Blanks the key along with the cache and leaves Status as NO_LICENSE and Blocked as 0.
        /// </summary>
        public static void ClearLicense()
        {
            PurgeLicenseCache("NO_LICENSE", true);
        }

        /// <summary>
        /// Opens HKCU read-only; a missing key or value, or any exception, gives an empty string,
        /// and found values are converted with ToString and trimmed.
        /// </summary>
        private static string ReadString(string subKey, string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, false))
                {
                    if (key != null)
                    {
                        object val = key.GetValue(valueName);
                        if (val != null) return val.ToString().Trim();
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// CreateSubKey opens the key for writing, creating it if needed; null values are stored as
        /// empty strings, and failures are ignored, so callers cannot tell whether a write took
        /// effect.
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

        /// <summary>
        /// Removes a value if it exists; because throwOnMissingValue is false, a missing value is
        /// not an error, and any other failure is ignored.
        /// </summary>
        private static void DeleteValue(string subKey, string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null) key.DeleteValue(valueName, false);
                }
            }
            catch { }
        }
    }
}
