/*
 * Checks an offline activation code against a license key and a machine id. The code is split into
 * a prefix, an expiry, a plan and a signature. A payload is rebuilt from the normalized key, the
 * hwid, the expiry and the plan, and an RSA PKCS#1 SHA-256 signature over it is verified with the
 * embedded public key. Only after the signature passes does the expiry decide between
 * OfflineActive and Expired. Every failure returns a result with a status code and a message
 * instead of throwing.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelleRix.License.Models;

namespace MelleRix.License.Offline
{
    /// <summary>
    /// Lớp xác thực offline bản quyền bằng RSA-SHA256 Public Key xác thực ngoại tuyến.
    /// </summary>
    public static class OfflineLicenseValidator
    {
        // RSA Public Key XML
        private const string RsaPublicKeyXml = "<RSAKeyValue><Modulus>uVOdgqa2R6F9uISawTrZnQMBULMZB8Oi3Fx3DaPXTf5DORvfAVqCjquRaHzY6e9uwR3LU+Dc7GWYiwqSF8mV4iAY8p2StFADujkjPjHDKGa/ywQ91Dhrg5Hkk9E1fYmLxuUnmf4q47m1qbP09xg/EOOCDEEMSuQBArliY2Oxuhi5GaMNGkcH+O45v4sq6OcKst7CRQ4CZbP/yU69vlv8FegwD8iS35BSEReD9OG6t7oblXUscuOhapPf3Y9iXYz71zEGOKmti+MAEZJFlXz2XkMao56ZdpyjbnDwr/Bzo2h/hSOw/K/qWbmgdciAM2e4mP3E2rwf0ROGvTRpiay9dQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Xác thực mã kích hoạt Offline.
        /// Định dạng: VFOFF-{YYYYMMDD_EXPIRY}-{PLAN}-{512_HEX_RSA_SIGNATURE}
        /// </summary>
        public static LicenseCheckResult VerifyOfflineCode(string licenseKey, string hwid, string offlineCode)
        {
            var result = new LicenseCheckResult
            {
                LicenseKey = licenseKey,
                Hwid = hwid,
                IsOffline = true
            };

            // Any empty input stops the check before any parsing.
            if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(hwid) || string.IsNullOrEmpty(offlineCode))
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "EMPTY_PARAMETERS";
                result.Message = "Vui lòng cung cấp đầy đủ Mã bản quyền, Mã máy HWID và Mã kích hoạt Offline!";
                return result;
            }

            // The key keeps only A-Z and 0-9, while the hwid also keeps hyphens. Both are changed
            // to upper case, so differences in case or separators do not change the signed
            // payload.
            string cleanKey = Regex.Replace(licenseKey.ToUpperInvariant(), @"[^A-Z0-9]", "");
            string cleanHwid = Regex.Replace(hwid.ToUpperInvariant(), @"[^A-Z0-9\-]", "");
            string code = offlineCode.Trim();

            if (cleanKey.Length < 8 || cleanHwid.Length < 4)
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "INVALID_KEY_OR_HWID";
                result.Message = "Mã bản quyền hoặc Mã máy HWID không hợp lệ!";
                return result;
            }

            // Phân giải mã ngoại tuyến
            string[] parts = code.Split(new[] { '-' }, 4);
            // The split is limited to four parts, so any further hyphens stay in the signature
            // part. The prefix is compared without regard to case.
            if (parts.Length != 4 || !string.Equals(parts[0], "VFOFF", StringComparison.OrdinalIgnoreCase))
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "INVALID_OFFLINE_FORMAT";
                result.Message = "Định dạng mã kích hoạt Offline không chính xác! (Định dạng chuẩn: VFOFF-YYYYMMDD-PLAN-SIGNATURE)";
                return result;
            }

            // The expiry and plan are changed to upper case before they go into the payload, so
            // the signature must cover those upper-case forms.
            string expDateStr = parts[1].ToUpperInvariant();
            string plan = parts[2].ToUpperInvariant();
            string signatureHexOrB64 = parts[3].Trim();

            // Kiểm duyệt chữ ký độ dài 16 (phiên bản cũ) và kiểm tra chữ ký RSA
            string payload = $"VFOFF|{cleanKey}|{cleanHwid}|{expDateStr}|{plan}";
            
            // A signature whose length matches none of the cases below keeps this value false and
            // ends as SIGNATURE_MISMATCH.
            bool isValid = false;
            // 512 hex characters decode to 256 bytes. The Base64 range below contains 344, which
            // is the length of 256 bytes in Base64.
            if (signatureHexOrB64.Length == 512)
            {
                isValid = VerifyRsaSignature(payload, signatureHexOrB64);
            }
            else if (signatureHexOrB64.Length >= 340 && signatureHexOrB64.Length <= 350)
            {
                isValid = VerifyRsaBase64Signature(payload, signatureHexOrB64);
            }
            else if (signatureHexOrB64.Length == 16)
            {
                // The legacy length is rejected before any signature work is done.
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "LEGACY_OFFLINE_CODE";
                result.Message = "Mã kích hoạt Offline này thuộc kiểu cũ và không còn được hỗ trợ. Vui lòng liên hệ BRIVINEX để được cấp lại mã kích hoạt mới miễn phí.";
                return result;
            }

            if (!isValid)
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "SIGNATURE_MISMATCH";
                result.Message = "Mã kích hoạt Offline không trùng khớp với Mã máy tính này hoặc sai Mã bản quyền!";
                return result;
            }

            // Kiểm tra hạn sử dụng
            if (expDateStr == "99991231")
            {
                result.Status = LicenseStatus.OfflineActive;
                result.StatusCodeString = "ACTIVE";
                result.PlanCode = "LIFETIME";
                result.ExpiresAt = "Vĩnh viễn";
                result.DaysLeft = 99999;
                result.IsSuccess = true;
                result.Message = "Bản quyền Offline Vĩnh viễn đã được xác thực thành công!";
                return result;
            }

            DateTime expiryDate;
            // An expiry that passed the signature check but is not a valid yyyyMMdd date ends as
            // INVALID_EXPIRATION_DATE.
            if (DateTime.TryParseExact(expDateStr, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiryDate))
            {
                DateTime today = DateTime.Today;
                // The expiry day itself is still valid, because the code is only expired once
                // today is after it.
                if (today > expiryDate)
                {
                    result.Status = LicenseStatus.Expired;
                    result.StatusCodeString = "KEY_EXPIRED";
                    result.PlanCode = plan;
                    // The dd/MM/yyyy form is 10 characters long, so HasUnexpiredLicense compares
                    // it by date only.
                    result.ExpiresAt = expiryDate.ToString("dd/MM/yyyy");
                    result.DaysLeft = 0;
                    result.Message = "Mã kích hoạt Offline đã hết hạn sử dụng vào ngày " + expiryDate.ToString("dd/MM/yyyy") + "!";
                    return result;
                }

                // Today is counted as a day: an expiry of today gives 0 + 1 = 1 day, and an expiry
                // of tomorrow gives 2.
                int daysLeft = (int)(expiryDate - today).TotalDays + 1;
                result.Status = LicenseStatus.OfflineActive;
                result.StatusCodeString = "ACTIVE";
                result.PlanCode = plan;
                result.ExpiresAt = expiryDate.ToString("dd/MM/yyyy");
                result.DaysLeft = daysLeft;
                result.IsSuccess = true;
                result.Message = "Bản quyền Offline hợp lệ. Còn lại " + daysLeft + " ngày sử dụng.";
                return result;
            }

            result.Status = LicenseStatus.Invalid;
            result.StatusCodeString = "INVALID_EXPIRATION_DATE";
            result.Message = "Ngày hết hạn trong mã Offline không hợp lệ!";
            return result;
        }

        /// <summary>
        /// Each pair of hex characters becomes one byte. A non-hex character throws, and the catch
        /// block turns that into false.
        /// </summary>
        private static bool VerifyRsaSignature(string payload, string sigHex)
        {
            try
            {
                if (string.IsNullOrEmpty(sigHex) || sigHex.Length != 512) return false;
                byte[] sigBytes = new byte[sigHex.Length / 2];
                for (int i = 0; i < sigBytes.Length; i++)
                {
                    sigBytes[i] = Convert.ToByte(sigHex.Substring(i * 2, 2), 16);
                }
                return VerifyRsaCore(payload, sigBytes);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Malformed Base64 throws, and the catch block turns that into false.
        /// </summary>
        private static bool VerifyRsaBase64Signature(string payload, string sigBase64)
        {
            try
            {
                if (string.IsNullOrEmpty(sigBase64)) return false;
                byte[] sigBytes = Convert.FromBase64String(sigBase64);
                return VerifyRsaCore(payload, sigBytes);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the public key on every call, hashes the UTF-8 payload with SHA-256, and checks
        /// the PKCS#1 signature. Any exception here goes up to the caller's catch block.
        /// </summary>
        private static bool VerifyRsaCore(string payload, byte[] sigBytes)
        {
            using (RSACryptoServiceProvider rsaPub = new RSACryptoServiceProvider())
            {
                rsaPub.FromXmlString(RsaPublicKeyXml);
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
                    byte[] hash = sha256.ComputeHash(payloadBytes);
                    RSAPKCS1SignatureDeformatter formatter = new RSAPKCS1SignatureDeformatter(rsaPub);
                    formatter.SetHashAlgorithm("SHA256");
                    return formatter.VerifySignature(hash, sigBytes);
                }
            }
        }
    }
}
