/*
 * Reads a small JSON activation file, checks its format marker and version, and checks that its
 * machine code matches the current machine. It then passes the key and code to
 * OfflineLicenseValidator, which checks the signature and expiry. Every failure surfaces as an
 * InvalidDataException carrying a user-facing message. As a result, a returned instance always
 * holds a key and code that verified for this machine.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace MelleRix.License.Offline
{
    public sealed class OfflineActivationFile
    {
        public string LicenseKey { get; private set; }
        public string OfflineCode { get; private set; }

        public static OfflineActivationFile Load(string path, string machineHwid)
        {
            string raw;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Rejects empty files and files over 16 KiB before reading anything; the same cap
                // is reused as MaxJsonLength below.
                if (stream.Length == 0 || stream.Length > 16 * 1024) throw new InvalidDataException("Tệp kích hoạt trống hoặc vượt quá dung lượng cho phép.");
                // The strict UTF8Encoding throws on invalid byte sequences instead of substituting
                // characters, and a byte order mark, if present, still selects the encoding.
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
                {
                    raw = reader.ReadToEnd();
                }
            }

            var serializer = new JavaScriptSerializer
            {
                MaxJsonLength = 16 * 1024,
                RecursionLimit = 8
            };
            var data = serializer.Deserialize<Dictionary<string, object>>(raw);
            // The version must arrive as a boxed int equal to 1, so a quoted "1" fails here; a
            // missing or non-string format makes Read throw first.
            if (data == null || Read(data, "format") != "mellerix-offline" || !data.ContainsKey("version") || !(data["version"] is int) || (int)data["version"] != 1)
            {
                throw new InvalidDataException("Không đúng định dạng tệp kích hoạt V-Format hoặc phiên bản chưa được hỗ trợ.");
            }

            // Read throws on a missing or non-string field, so none of these three values can be
            // null before trimming.
            string key = Read(data, "license_key").Trim().ToUpperInvariant();
            string hwid = Read(data, "hwid").Trim();
            string code = Read(data, "offline_code").Trim();
            // Both HWIDs are upper-cased and stripped of everything but letters, digits and
            // hyphens before comparing, so "ab-12 cd" matches "AB-12CD".
            if (string.IsNullOrEmpty(machineHwid) || string.IsNullOrEmpty(hwid) ||
                Regex.Replace(hwid.ToUpperInvariant(), "[^A-Z0-9\\-]", "") !=
                Regex.Replace(machineHwid.ToUpperInvariant(), "[^A-Z0-9\\-]", ""))
            {
                throw new InvalidDataException("Tệp kích hoạt được cấp cho máy khác. Vui lòng gửi đúng mã máy để cấp lại tệp.");
            }

            string signature = code;
            // The split limit of 4 keeps everything after the third hyphen in parts[3]; only a
            // 512-character or 344-character signature passes this pre-check.
            string[] parts = signature.Split(new[] { '-' }, 4);
            if (parts.Length != 4 || (parts[3].Length != 512 && parts[3].Length != 344))
            {
                throw new InvalidDataException("Tệp phải chứa chữ ký RSA hợp lệ. Vui lòng yêu cầu cấp lại tệp kích hoạt.");
            }

            // The current machine's HWID is passed, not the file's, so the signature is checked
            // against this machine; the validator normalizes the key again itself.
            var verdict = OfflineLicenseValidator.VerifyOfflineCode(key, machineHwid, code);
            if (!verdict.IsSuccess)
            {
                throw new InvalidDataException(verdict.Message);
            }

            return new OfflineActivationFile { LicenseKey = key, OfflineCode = code };
        }

        /// <summary>
        /// Fetches a required string field; a missing key and a non-string value both throw, with
        /// the field name appended to the message.
        /// </summary>
        private static string Read(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || !(value is string))
            {
                throw new InvalidDataException("Tệp kích hoạt thiếu thông tin bắt buộc: " + key);
            }
            return (string)value;
        }
    }
}
