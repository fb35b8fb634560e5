/*
 * Verifies offline activation codes of the form VFOFF-date-plan-signature against a license key
 * and a machine HWID. The key and HWID are normalized and combined with the date and plan into a
 * pipe-separated payload. The signature is then checked by RSA, in hex or Base64, or by a short
 * HMAC, with the scheme chosen by the signature's length. Only after the signature passes is the
 * date read, to decide between lifetime, active and expired. Every outcome is returned as a
 * LicenseCheckResult with a status, code string and message rather than thrown.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using MelleRix.License.Models;
using System.Text.RegularExpressions;
using System.Globalization;

namespace MelleRix.License.Offline
{
    public static class OfflineLicenseValidator
    {
        /// <summary>
        /// Public key consumed by VerifyRsaCore; it is only used to verify signatures.
        /// </summary>
        private const string RsaPublicKeyXml = "<RSAKeyValue><Modulus>uVOdgqa2R6F9uISawTrZnQMBULMZB8Oi3Fx3DaPXTf5DORvfAVqCjquRaHzY6e9uwR3LU+Dc7GWYiwqSF8mV4iAY8p2StFADujkjPjHDKGa/ywQ91Dhrg5Hkk9E1fYmLxuUnmf4q47m1qbP09xg/EOOCDEEMSuQBArliY2Oxuhi5GaMNGkcH+O45v4sq6OcKst7CRQ4CZbP/yU69vlv8FegwD8iS35BSEReD9OG6t7oblXUscuOhapPf3Y9iXYz71zEGOKmti+MAEZJFlXz2XkMao56ZdpyjbnDwr/Bzo2h/hSOw/K/qWbmgdciAM2e4mP3E2rwf0ROGvTRpiay9dQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// HMAC key for the 16-character signature form checked in VerifyLegacyHmac.
        /// </summary>
        private const string LegacySecretSalt = "<SECRET_SALT_PLACEHOLDER>";

        /// <summary>
        /// The result starts with IsOffline set and IsSuccess unset. Each early return sets Status
        /// to Invalid with a distinct StatusCodeString, and only the two OfflineActive branches set
        /// IsSuccess to true.
        /// </summary>
        public static LicenseCheckResult VerifyOfflineCode(string licenseKey, string hwid, string offlineCode)
        {
            var result = new LicenseCheckResult
            {
                LicenseKey = licenseKey,
                Hwid = hwid,
                IsOffline = true
            };

            if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(hwid) || string.IsNullOrEmpty(offlineCode))
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "EMPTY_PARAMETERS";
                result.Message = "Vui lòng cung cấp đầy đủ Mã bản quyền, Mã máy HWID và Mã kích hoạt Offline!";
                return result;
            }

            // The key keeps only letters and digits, while the HWID also keeps hyphens; for
            // example, key "abcd-1234" becomes "ABCD1234", exactly the 8-character minimum checked
            // next.
            string cleanKey = Regex.Replace(licenseKey.ToUpperInvariant(), "[^A-Z0-9]", "");
            string cleanHwid = Regex.Replace(hwid.ToUpperInvariant(), "[^A-Z0-9\\-]", "");
            string cleanOfflineCode = offlineCode.Trim();

            if (cleanKey.Length < 8 || cleanHwid.Length < 4)
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "INVALID_KEY_OR_HWID";
                result.Message = "Mã bản quyền hoặc Mã máy HWID không hợp lệ!";
                return result;
            }

            // The split limit of 4 keeps the signature whole, and the VFOFF prefix is matched in
            // any case, so "vfoff-..." is accepted.
            string[] parts = cleanOfflineCode.Split(new[] { '-' }, 4);
            if (parts.Length != 4 || !string.Equals(parts[0], "VFOFF", StringComparison.OrdinalIgnoreCase))
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "INVALID_OFFLINE_FORMAT";
                result.Message = "Định dạng mã kích hoạt Offline không chính xác! (Định dạng chuẩn: VFOFF-YYYYMMDD-PLAN-SIGNATURE)";
                return result;
            }

            // The date and plan are upper-cased before entering the payload, so a signature only
            // verifies if it was made over upper-case values.
            string expirationDateStr = parts[1].ToUpperInvariant();
            string planCode = parts[2].ToUpperInvariant();
            string providedSignature = parts[3].Trim();

            // Example: key ABCD1234, HWID AB-12CD and code VFOFF-20301231-PRO-sig give the payload
            // VFOFF|ABCD1234|AB-12CD|20301231|PRO, which the signature must cover byte for byte.
            string machinePayload = string.Format("VFOFF|{0}|{1}|{2}|{3}", cleanKey, cleanHwid, expirationDateStr, planCode);
            bool isSignatureValid = false;

            // Length picks the scheme: 512 hex characters decode to a 256-byte RSA signature, and
            // a 256-byte signature in Base64 is 344 characters, inside the 340–350 band. Sixteen
            // characters means the truncated HMAC, and any other length leaves isSignatureValid
            // false.
            if (providedSignature.Length == 512)
            {
                isSignatureValid = VerifyRsaSignature(machinePayload, providedSignature);
            }
            else if (providedSignature.Length >= 340 && providedSignature.Length <= 350)
            {
                isSignatureValid = VerifyRsaBase64Signature(machinePayload, providedSignature);
            }
            else if (providedSignature.Length == 16)
            {
                isSignatureValid = VerifyLegacyHmac(machinePayload, providedSignature);
            }

            if (!isSignatureValid)
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "SIGNATURE_MISMATCH";
                result.Message = "Mã kích hoạt Offline không trùng khớp với Mã máy tính này hoặc sai Mã bản quyền!";
                return result;
            }

            // The date 99991231 means a lifetime license and skips date parsing entirely; DaysLeft
            // is set to 99999 rather than computed.
            if (expirationDateStr == "99991231")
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

            DateTime parsedDate;
            // Requires exact yyyyMMdd digits under the invariant culture; an impossible date such
            // as 20301340 fails here and ends in INVALID_EXPIRATION_DATE.
            if (DateTime.TryParseExact(expirationDateStr, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
            {
                // Only days after the expiry date count as expired; on the expiry day itself Today
                // equals parsedDate, so the license is still active.
                if (DateTime.Today > parsedDate)
                {
                    result.Status = LicenseStatus.Expired;
                    result.StatusCodeString = "KEY_EXPIRED";
                    result.PlanCode = planCode;
                    result.ExpiresAt = parsedDate.ToString("dd/MM/yyyy");
                    result.DaysLeft = 0;
                    result.Message = "Mã kích hoạt Offline đã hết hạn sử dụng vào ngày " + parsedDate.ToString("dd/MM/yyyy") + "!";
                    return result;
                }

                // Both dates are midnights, so TotalDays is whole and the expiry day counts
                // inclusively: expiring tomorrow gives 1 + 1 = 2, and expiring today gives 0 + 1 =
                // 1.
                int daysLeft = (int)(parsedDate - DateTime.Today).TotalDays + 1;
                result.Status = LicenseStatus.OfflineActive;
                result.StatusCodeString = "ACTIVE";
                result.PlanCode = planCode;
                result.ExpiresAt = parsedDate.ToString("dd/MM/yyyy");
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
        /// Decodes 512 hex characters into 256 bytes, two characters per byte; any non-hex pair
        /// makes Convert.ToByte throw, which the catch turns into false.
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
            catch { return false; }
        }

        /// <summary>
        /// Malformed Base64 throws FormatException, and any exception from decoding or verification
        /// is caught and reported as false.
        /// </summary>
        private static bool VerifyRsaBase64Signature(string payload, string sigBase64)
        {
            try
            {
                if (string.IsNullOrEmpty(sigBase64)) return false;
                byte[] sigBytes = Convert.FromBase64String(sigBase64);
                return VerifyRsaCore(payload, sigBytes);
            }
            catch { return false; }
        }

        /// <summary>
        /// Loads the public key, hashes the UTF-8 payload with SHA-256 and checks a PKCS#1 v1.5
        /// signature over that hash. It has no catch of its own and relies on the try blocks of
        /// both callers.
        /// </summary>
        private static bool VerifyRsaCore(string payload, byte[] sigBytes)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(RsaPublicKeyXml);
                using (var sha256 = SHA256.Create())
                {
                    byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
                    byte[] payloadHash = sha256.ComputeHash(payloadBytes);

                    var deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                    deformatter.SetHashAlgorithm("SHA256");
                    return deformatter.VerifySignature(payloadHash, sigBytes);
                }
            }
        }

        /// <summary>
        /// Computes HMAC-SHA256 of the payload and renders it as upper-case hex. It then compares
        /// only the first 16 hex characters, which is 8 bytes, ignoring case; any exception yields
        /// false.
        /// </summary>
        private static bool VerifyLegacyHmac(string payload, string sigHex)
        {
            try
            {
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(LegacySecretSalt)))
                {
                    byte[] hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                    string fullHash = BitConverter.ToString(hashBytes).Replace("-", "").ToUpperInvariant();
                    string expectedSig = fullHash.Substring(0, 16);
                    return string.Equals(sigHex, expectedSig, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }
    }
}
