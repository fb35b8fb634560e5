/*
 * Checks an update manifest held as a key/value map and returns it as an UpdateManifest only if
 * every check passes. Fields are read as trimmed strings. The manifest format must be "1", the
 * version must parse, and the update URL must be absolute HTTPS on one fixed host. The hash must
 * be 64 hex digits, and an RSA signature over a fixed joined string of these values must verify
 * against the embedded public key. Any failure, including a thrown one, is reported as false with
 * its message in error.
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
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>uVOdgqa2R6F9uISawTrZnQMBULMZB8Oi3Fx3DaPXTf5DORvfAVqCjquRaHzY6e9uwR3LU+Dc7GWYiwqSF8mV4iAY8p2StFADujkjPjHDKGa/ywQ91Dhrg5Hkk9E1fYmLxuUnmf4q47m1qbP09xg/EOOCDEEMSuQBArliY2Oxuhi5GaMNGkcH+O45v4sq6OcKst7CRQ4CZbP/yU69vlv8FegwD8iS35BSEReD9OG6t7oblXUscuOhapPf3Y9iXYz71zEGOKmti+MAEZJFlXz2XkMao56ZdpyjbnDwr/Bzo2h/hSOw/K/qWbmgdciAM2e4mP3E2rwf0ROGvTRpiay9dQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static bool TryVerify(IDictionary<string, object> data, out UpdateManifest manifest, out string error)
        {
            manifest = null;
            error = null;
            try
            {
                string manifestVersion = Get(data, "manifest_version");
                string version = Get(data, "version");
                string url = Get(data, "update_url");
                // Uppercasing before the regex lets lowercase hex through, and the uppercase form
                // is the one the signature must cover.
                string hash = Get(data, "sha256").ToUpperInvariant();
                string signature = Get(data, "update_signature");

                Version parsedVersion;
                if (manifestVersion != "1" || !Version.TryParse(version, out parsedVersion)) throw new Exception("Phiên bản manifest không hợp lệ.");
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.Host.Equals("brivinex.com", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Địa chỉ gói cập nhật không hợp lệ.");
                if (!Regex.IsMatch(hash, "^[0-9A-F]{64}$")) throw new Exception("Mã SHA-256 không hợp lệ.");

                // Bad Base64 throws a FormatException, which the catch below turns into a false
                // result.
                byte[] sig = Convert.FromBase64String(signature);
                // The field order and the '|' separators must match what the signer joined, for
                // example MELLERIX_UPDATE|1|2.0.5|url|hash. The trimmed URL and the uppercased hash
                // are used, not the raw values.
                string canonical = "MELLERIX_UPDATE|1|" + version + "|" + url + "|" + hash;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    // VerifyData hashes the UTF-8 bytes with SHA-256 and checks a PKCS#1 v1.5
                    // signature over them.
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(canonical), CryptoConfig.MapNameToOID("SHA256"), sig))
                        throw new Exception("Chữ ký bản cập nhật không hợp lệ.");
                }
                manifest = new UpdateManifest { Version = parsedVersion, VersionText = version, UpdateUrl = url, Sha256 = hash };
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        private static string Get(IDictionary<string, object> data, string key)
        {
            // Missing keys and null values both read as an empty string, so the later checks
            // reject them instead of throwing on null.
            return data != null && data.ContainsKey(key) && data[key] != null ? Convert.ToString(data[key], CultureInfo.InvariantCulture).Trim() : string.Empty;
        }
    }
}
