/*
 * Checks an update manifest dictionary and returns a typed UpdateManifest only when every field
 * passes and the RSA signature matches. TryVerify reads each field through Get, validates the
 * fields in order, rebuilds the signed payload string and checks it against the embedded public
 * key. Each failure throws, and the catch returns the exception message in error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MelleRix.Addin
{
    internal static class UpdateManifestVerifier
    {
        /// <summary>
        /// An RSA public key in XML form; a signature is accepted only if it was made with the
        /// matching private key.
        /// </summary>
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>uVOdgqa2R6F9uISawTrZnQMBULMZB8Oi3Fx3DaPXTf5DORvfAVqCjquRaHzY6e9uwR3LU+Dc7GWYiwqSF8mV4iAY8p2StFADujkjPjHDKGa/ywQ91Dhrg5Hkk9E1fYmLxuUnmf4q47m1qbP09xg/EOOCDEEMSuQBArliY2Oxuhi5GaMNGkcH+O45v4sq6OcKst7CRQ4CZbP/yU69vlv8FegwD8iS35BSEReD9OG6t7oblXUscuOhapPf3Y9iXYz71zEGOKmti+MAEZJFlXz2XkMao56ZdpyjbnDwr/Bzo2h/hSOw/K/qWbmgdciAM2e4mP3E2rwf0ROGvTRpiay9dQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static bool TryVerify(IDictionary<string, object> data, out UpdateManifest manifest, out string error)
        {
            manifest = null; error = null;
            try
            {
                string schema = Get(data, "manifest_version"), version = Get(data, "version"), url = Get(data, "update_url");
                // The hash is uppercased before both the format check and the payload, so a
                // lowercase hash in the data verifies only if the signer signed the uppercase
                // form.
                string hash = Get(data, "sha256").ToUpperInvariant(), signature = Get(data, "update_signature");
                Version parsed;
                if (schema != "1" || !Version.TryParse(version, out parsed)) throw new Exception("Phiên bản manifest không hợp lệ.");
                Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase)) throw new Exception("Địa chỉ gói cập nhật không hợp lệ.");
                if (!Regex.IsMatch(hash, "^[0-9A-F]{64}$")) throw new Exception("Mã SHA-256 không hợp lệ.");
                // Invalid Base64 throws FormatException, which the catch reports through error
                // like any other failed check.
                byte[] sig = Convert.FromBase64String(signature);
                string payload = "MELLERIX_UPDATE|1|" + version + "|" + url + "|" + hash;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(PublicKeyXml); if (!rsa.VerifyData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256"), sig)) throw new Exception("Chữ ký bản cập nhật không hợp lệ."); }
                manifest = new UpdateManifest { Version = parsed, VersionText = version, UpdateUrl = url, Sha256 = hash }; return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }
        /// <summary>
        /// A null dictionary, a missing key or a null value all give an empty string. The invariant
        /// conversion turns a numeric manifest_version of 1 into "1".
        /// </summary>
        private static string Get(IDictionary<string, object> data, string key) { return data == null || !data.ContainsKey(key) || data[key] == null ? string.Empty : Convert.ToString(data[key], CultureInfo.InvariantCulture).Trim(); }
    }
}
