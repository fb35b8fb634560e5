/*
 * Loads an offline activation file and accepts it only after several checks pass in order. The
 * file size is checked first, then the JSON header, then the machine hardware ID, then the shape
 * of the offline code, and last the signature check in OfflineLicenseValidator. Any failure throws
 * InvalidDataException, so a returned object always holds a license key and offline code that
 * passed every check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MelleRix.License.Offline
{
    public sealed class OfflineActivationFile
    {
        public string LicenseKey { get; private set; }
        public string OfflineCode { get; private set; }

        public static OfflineActivationFile Load(string path, string machineHwid)
        {
            string json;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Rejects an empty file or one larger than 16 KiB (16384 bytes) before reading it,
                // so a huge file is never loaded into memory.
                if (stream.Length == 0L || stream.Length > 16 * 1024)
                    throw new InvalidDataException("Tệp kích hoạt trống hoặc vượt quá dung lượng cho phép.");
                // The strict UTF-8 decoder throws on invalid byte sequences instead of replacing
                // them, and byte order mark detection is still allowed.
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
                    json = reader.ReadToEnd();
            }

            // The JSON length limit matches the 16 KiB file limit, and the recursion limit keeps
            // nesting shallow.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 8 };
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(json);
            // The version must deserialize as an int equal to 1, so the text "1" or a value such
            // as 1.5 is rejected. A missing or non-string format throws from Read with its own
            // message.
            if (data == null || Read(data, "format") != "mellerix-offline" ||
                !data.ContainsKey("version") || !(data["version"] is int) || (int)data["version"] != 1)
                throw new InvalidDataException("Không đúng định dạng tệp kích hoạt V-Format hoặc phiên bản chưa được hỗ trợ.");

            // The key is upper-cased here and that form is both verified and returned, so "ab-cd "
            // becomes "AB-CD".
            string licenseKey = Read(data, "license_key").Trim().ToUpperInvariant();
            string fileHwid = Read(data, "hwid").Trim();
            string offlineCode = Read(data, "offline_code").Trim();

            // Both hardware IDs are upper-cased and stripped of everything except A-Z, 0-9 and
            // hyphens before they are compared, so "ab-12 cd" matches "AB-12CD". An empty ID on
            // either side always fails.
            if (string.IsNullOrEmpty(machineHwid) ||
                string.IsNullOrEmpty(fileHwid) ||
                Regex.Replace(fileHwid.ToUpperInvariant(), "[^A-Z0-9\\-]", "") !=
                Regex.Replace(machineHwid.ToUpperInvariant(), "[^A-Z0-9\\-]", ""))
                throw new InvalidDataException("Tệp kích hoạt được cấp cho máy khác. Vui lòng gửi đúng mã máy để cấp lại tệp.");

            // The limit of 4 pieces keeps any further hyphens inside parts[3], and only that last
            // piece has its length checked.
            string[] parts = offlineCode.Split(new[] { '-' }, 4);
            if (parts.Length != 4 || (parts[3].Length != 512 && parts[3].Length != 344))
                throw new InvalidDataException("Tệp phải chứa chữ ký RSA hợp lệ. Vui lòng yêu cầu cấp lại tệp kích hoạt.");

            MelleRix.License.Models.LicenseCheckResult result =
                OfflineLicenseValidator.VerifyOfflineCode(licenseKey, machineHwid, offlineCode);
            if (!result.IsSuccess)
                throw new InvalidDataException(result.Message);

            return new OfflineActivationFile { LicenseKey = licenseKey, OfflineCode = offlineCode };
        }

        /// <summary>
        /// Returns the value only when the key exists and holds a string. A missing key, a number
        /// or a null throws with the key name.
        /// </summary>
        private static string Read(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || !(value is string))
                throw new InvalidDataException("Tệp kích hoạt thiếu thông tin bắt buộc: " + key);
            return (string)value;
        }
    }
}
