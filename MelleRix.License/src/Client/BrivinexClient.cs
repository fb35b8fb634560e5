/*
 * Talks to a license server over HTTPS. It posts JSON payloads for license checks, activation and
 * device-transfer actions, fetches a version document, and re-checks a cached license response
 * offline. Each license and transfer response must carry an rsa_signature field, which
 * VerifyBrivinexSignature checks against an embedded RSA public key over the other fields
 * serialized in ordinal key order; failures become Invalid or Unknown results instead of
 * exceptions. CheckLicense and ActivateLicense run through SendLicenseRequest and
 * ParseServerResponse, which maps server status codes to LicenseStatus, while transfer calls run
 * through PostSignedJson and ToTransferStatus. ResponseBelongsTo ties accepted responses to the
 * caller's HWID and key, and the raw text of an Active response is kept so
 * ReadCachedActiveResponse can verify it again later.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelleRix.License.Models;
using System.Web.Script.Serialization;

namespace MelleRix.License.Client
{
    /// <summary>
    /// Client xử lý giao tiếp trực tiếp với Máy chủ BRIVINEX qua các API HTTPS.
    /// </summary>
    public class BrivinexClient
    {
        /// <summary>
        /// Root that every POST endpoint path (/check.php, /activate.php, /transfer.php) is
        /// appended to when no base URL or server variable is given.
        /// </summary>
        public const string DefaultBaseUrl = "https://brivinex.example/api/license";
        public const string BuyUrl = "https://brivinex.example/san-pham-chi-tiet?slug=mellerix";
        /// <summary>
        /// GetTransferPurchaseLink appends "?t=" and a validated ticket to this address.
        /// </summary>
        public const string TransferPurchaseUrl = "https://brivinex.example/mua-luot-doi-may";
        public const string OfflinePortalUrl = "https://brivinex.example/kich-hoat-offline.php";
        public const string UpdateVersionUrl = "https://brivinex.example/version.json";
        /// <summary>
        /// Sent as the User-Agent header on every request this class makes, both GET and POST.
        /// </summary>
        public const string UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) V-Format/2.0";
        /// <summary>
        /// Environment variable naming another server root (e.g. http://127.0.0.1:8931, the
        /// stand-in in stubs/LicenseServer). When set, the defaults become ROOT/api/license and
        /// ROOT/version.json; every response is still checked as before.
        /// </summary>
        public const string ServerVariable = "MELLERIX_LICENSE_SERVER";
        /// <summary>
        /// Fixed at construction; every POST endpoint URL is built by string concatenation onto it,
        /// so it should not end with a slash.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Default target of CheckVersion when no custom URL is passed; an explicit constructor
        /// base URL does not change it, only the server variable does.
        /// </summary>
        private readonly string _versionUrl;
        /// <summary>
        /// Shared by the instance methods for both request bodies and responses; the static methods
        /// create their own serializer.
        /// </summary>
        private readonly JavaScriptSerializer _serializer;

        public BrivinexClient(string? baseUrl = null)
        {
            // An empty or null base URL falls back to the default endpoint, which the server
            // variable replaces when it is set (read once per client).
            string? server = Environment.GetEnvironmentVariable(ServerVariable)?.Trim().TrimEnd('/');
            bool useServer = !string.IsNullOrEmpty(server);
            // Precedence is explicit argument, then server variable, then the built-in default.
            _baseUrl = !string.IsNullOrEmpty(baseUrl) ? baseUrl! : useServer ? server + "/api/license" : DefaultBaseUrl;
            _versionUrl = useServer ? server + "/version.json" : UpdateVersionUrl;
            _serializer = new JavaScriptSerializer();
            try
            {
                // OR-ing adds TLS 1.2 to the protocols already enabled without removing any; this
                // is a process-wide setting, and a platform that rejects it is ignored here.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>
        /// Gửi yêu cầu kiểm tra trạng thái bản quyền hiện tại trên server.
        /// </summary>
        public LicenseCheckResult CheckLicense(string hwid, string licenseKey, string machineName = null)
        {
            // A null key is sent as an empty string, so the server still gets a license_key field.
            string url = _baseUrl + "/check.php";
            var payload = new Dictionary<string, object>
            {
                { "hwid", hwid },
                { "license_key", licenseKey ?? "" },
                { "machine_name", machineName ?? Environment.MachineName },
                { "product_code", "mellerix" }
            };

            // The shared sender handles transport, signature checks and status mapping; this
            // method only picks the endpoint and payload.
            return SendLicenseRequest(url, payload, hwid, licenseKey);
        }

        /// <summary>
        /// Gửi yêu cầu kích hoạt bản quyền trực tuyến lên máy chủ Brivinex.
        /// </summary>
        public LicenseCheckResult ActivateLicense(string hwid, string licenseKey, string machineName = null)
        {
            string url = _baseUrl + "/activate.php";
            var payload = new Dictionary<string, object>
            {
                { "hwid", hwid },
                { "license_key", licenseKey },
                { "machine_name", machineName ?? Environment.MachineName },
                { "product_code", "mellerix" }
            };

            return SendLicenseRequest(url, payload, hwid, licenseKey);
        }

        /// <summary>
        /// Kiểm tra thông báo phiên bản từ máy chủ Brivinex. Thời gian chờ là 6 giây.
        /// </summary>
        public Dictionary<string, object>? CheckVersion(string? customVersionUrl = null)
        {
            // An empty custom URL counts as absent and falls back to the configured version URL.
            string url = !string.IsNullOrEmpty(customVersionUrl) ? customVersionUrl! : _versionUrl;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.UserAgent = UserAgent;
                // Timeout bounds connecting and getting the response; ReadWriteTimeout bounds
                // reading the body; both are 6 seconds.
                request.Timeout = 6000;
                request.ReadWriteTimeout = 6000;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string responseText = reader.ReadToEnd();
                    // Unlike license and transfer responses, this document is not
                    // signature-checked.
                    return _serializer.Deserialize<Dictionary<string, object>>(responseText);
                }
            }
            catch
            {
                // Network errors, non-success HTTP statuses (which HttpWebRequest raises as
                // WebException) and malformed JSON all return null.
                return null;
            }
        }

        /// <summary>
        /// Reads server-owned device-credit state. The server is authoritative.
        /// </summary>
        public DeviceTransferStatus GetTransferStatus(string hwid, string licenseKey, string? pendingRequestId)
        {
            // The status action only reads server state; nothing on the server is changed by this
            // payload.
            var payload = NewTransferPayload("status", hwid, licenseKey);
            if (!string.IsNullOrEmpty(pendingRequestId))
            {
                // Sent only when a request is pending; ToTransferStatus then requires the response
                // to echo this same id.
                payload["request_id"] = pendingRequestId!;
            }
            // 8-second timeout; a null from PostSignedJson is reported as a network error.
            return ToTransferStatus(PostSignedJson(_baseUrl + "/transfer.php", payload, 8000), hwid, pendingRequestId);
        }

        /// <summary>
        /// Commits the transfer request with the given id to this computer.
        /// </summary>
        public DeviceTransferStatus ExecuteTransfer(string hwid, string licenseKey, string requestId)
        {
            var payload = NewTransferPayload("execute", hwid, licenseKey);
            payload["request_id"] = requestId;
            // Executing gets 15 seconds, longer than the 8 used for status and purchase-link
            // reads.
            return ToTransferStatus(PostSignedJson(_baseUrl + "/transfer.php", payload, 15000), hwid, requestId);
        }

        /// <summary>
        /// Requests a transfer purchase ticket from the server and returns the
        /// purchase URL carrying it. Returns null if the signed response does not
        /// match this computer or the ticket is not 20-64 URL-safe characters.
        /// </summary>
        public string? GetTransferPurchaseLink(string hwid, string licenseKey)
        {
            var response = PostSignedJson(_baseUrl + "/transfer.php",
                NewTransferPayload("purchase_link", hwid, licenseKey), 8000);
            // The echoed HWID must equal the caller's exactly (ordinal, case-sensitive), with null
            // treated as an empty string.
            if (response == null ||
                GetString(response, "status") != "PURCHASE_LINK" ||
                GetString(response, "hwid") != (hwid ?? ""))
            {
                return null;
            }
            string ticket = GetString(response, "ticket");
            // A missing ticket is an empty string and so fails the 20-character minimum.
            if (ticket.Length < 20 || ticket.Length > 64)
            {
                return null;
            }
            // Allows only A-Z, a-z, 0-9, '-' and '_', so the ticket can be appended to the query
            // string without URL encoding.
            foreach (char c in ticket)
            {
                bool safe = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') || c == '-' || c == '_';
                if (!safe)
                {
                    return null;
                }
            }
            return TransferPurchaseUrl + "?t=" + ticket;
        }

        /// <summary>
        /// Every transfer action sends the same five fields; null HWID or key become empty strings
        /// so the server always sees each key.
        /// </summary>
        private static Dictionary<string, object> NewTransferPayload(string action,
            string hwid, string licenseKey)
        {
            return new Dictionary<string, object>
            {
                { "action", action },
                { "hwid", hwid ?? "" },
                { "license_key", licenseKey ?? "" },
                { "machine_name", Environment.MachineName },
                { "product_code", "mellerix" }
            };
        }

        private static DeviceTransferStatus ToTransferStatus(Dictionary<string, object>? dict,
            string hwid, string? requestId)
        {
            // Null means a transport failure, an unsigned response or a failed signature check;
            // all are reported as an unknown state flagged as a network error.
            if (dict == null)
            {
                return new DeviceTransferStatus
                {
                    State = DeviceTransferState.Unknown,
                    IsNetworkError = true
                };
            }
            // The HWID must match exactly; request_id is checked only when the caller supplied
            // one, so a plain status read accepts any id.
            bool correlated = GetString(dict, "hwid") == (hwid ?? "") &&
                (string.IsNullOrEmpty(requestId) || GetString(dict, "request_id") == requestId);
            if (!correlated)
            {
                // A signed response for another machine or request is given the same result as no
                // response, so none of its fields reach the caller.
                return new DeviceTransferStatus
                {
                    State = DeviceTransferState.Unknown,
                    IsNetworkError = true
                };
            }
            // The remaining fields are filled only after correlation succeeded.
            var status = DeviceTransferStatus.FromServerCode(GetString(dict, "transfer_code"));
            // GetInt maps JSON true or "1" to 1, so any other value, missing key included, makes
            // the flag false.
            status.CreditsKnown = GetInt(dict, "credits_known") == 1;
            // Negative or unparsable counts become 0, e.g. -3 gives 0.
            status.CreditsRemaining = Math.Max(0, GetInt(dict, "credits_remaining"));
            status.CanBuyCredits = GetInt(dict, "can_buy") == 1;
            status.AwaitingNewDevice = GetInt(dict, "awaiting_new_device") == 1;
            status.RequestState = GetString(dict, "request_state");
            status.Message = GetString(dict, "message");
            // An unrecognized transfer code is flagged as a network error too, so callers treat it
            // as undecided instead of a definite state.
            if (status.State == DeviceTransferState.Unknown)
            {
                status.IsNetworkError = true;
            }
            return status;
        }

        /// <summary>
        /// Shared by all transfer actions: returns the response dictionary only when it carries a
        /// valid signature, otherwise null.
        /// </summary>
        private Dictionary<string, object>? PostSignedJson(string url,
            Dictionary<string, object> payload, int timeoutMs)
        {
            try
            {
                string postData = _serializer.Serialize(payload);
                byte[] bytes = Encoding.UTF8.GetBytes(postData);
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.UserAgent = UserAgent;
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                // Length comes from the UTF-8 byte count, not the string length, since non-ASCII
                // characters such as in machine names take several bytes.
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var dict = _serializer.Deserialize<
                        Dictionary<string, object>>(reader.ReadToEnd());
                    // A response without a signature is discarded outright, not passed on as
                    // unsigned data.
                    if (dict == null || !dict.ContainsKey("rsa_signature") ||
                        dict["rsa_signature"] == null)
                    {
                        return null;
                    }
                    // Any signed field that was altered after signing makes this return null.
                    return VerifyBrivinexSignature(dict,
                        dict["rsa_signature"]!.ToString()!) ? dict : null;
                }
            }
            catch
            {
                // Every exception, including a non-success HTTP status raised as WebException,
                // collapses to null.
                return null;
            }
        }
        /// <summary>
        /// JSON booleans deserialize as bool, and bool's ToString gives "True", which int.TryParse
        /// rejects; hence the separate branch. Examples: true gives 1, "2" gives 2, "abc" or a
        /// missing key gives 0.
        /// </summary>
        private static int GetInt(Dictionary<string, object> dict, string key)
        {
            if (dict.ContainsKey(key) && dict[key] is bool)
            {
                return (bool)dict[key] ? 1 : 0;
            }
            return int.TryParse(GetString(dict, key), out int value) ? value : 0;
        }

        private LicenseCheckResult SendLicenseRequest(string url, Dictionary<string, object> payload, string hwid, string licenseKey)
        {
            // Used only on the failure paths below; successful parses build their own result.
            var result = new LicenseCheckResult { Hwid = hwid, LicenseKey = licenseKey, VerifiedAt = DateTime.Now };

            try
            {
                string postData = _serializer.Serialize(payload);
                byte[] bytes = Encoding.UTF8.GetBytes(postData);

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.UserAgent = UserAgent;
                // 8-second limit for both the response and the body read.
                request.Timeout = 8000;
                request.ReadWriteTimeout = 8000;
                request.ContentLength = bytes.Length;

                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bytes, 0, bytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string responseText = reader.ReadToEnd();
                    // ParseServerResponse handles a null dictionary itself, reporting
                    // EMPTY_RESPONSE.
                    var dict = _serializer.Deserialize<Dictionary<string, object>>(responseText)!;
                    var parsed = ParseServerResponse(dict, hwid, licenseKey);
                    // Only Active results keep the raw text, the exact signed form that
                    // ReadCachedActiveResponse needs to verify again offline.
                    if (parsed.Status == LicenseStatus.Active)
                    {
                        parsed.SignedResponse = responseText;
                    }
                    return parsed;
                }
            }
            catch (WebException webEx)
            {
                // A non-success HTTP status still carries the server's JSON body; it is parsed and
                // signature-checked the same way, so codes such as KEY_EXPIRED sent with an error
                // status still reach the caller.
                if (webEx.Response != null)
                {
                    try
                    {
                        using (StreamReader reader = new StreamReader(webEx.Response.GetResponseStream(), Encoding.UTF8))
                        {
                            string responseText = reader.ReadToEnd();
                            var dict = _serializer.Deserialize<Dictionary<string, object>>(responseText)!;
                            // This path never stores SignedResponse.
                            return ParseServerResponse(dict, hwid, licenseKey);
                        }
                    }
                    catch { }
                }

                // Reached when there was no response body or it could not be read or parsed.
                result.Status = LicenseStatus.NoLicense;
                result.StatusCodeString = "NETWORK_ERROR";
                result.Message = "Không thể kết nối đến máy chủ BRIVINEX. Vui lòng kiểm tra kết nối Internet.";
                return result;
            }
            catch (Exception ex)
            {
                // Other failures, such as serialization or URL errors, are reported as
                // CLIENT_ERROR with the exception text appended.
                result.Status = LicenseStatus.NoLicense;
                result.StatusCodeString = "CLIENT_ERROR";
                result.Message = "Lỗi xử lý kết nối: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: empty response, signature present, signature valid,
        /// response owned by this HWID and key, then field mapping; each failure returns before any
        /// server field is copied.
        /// </summary>
        private LicenseCheckResult ParseServerResponse(Dictionary<string, object>? dict, string hwid, string licenseKey)
        {
            var result = new LicenseCheckResult
            {
                Hwid = hwid,
                LicenseKey = licenseKey,
                VerifiedAt = DateTime.Now
            };

            if (dict == null)
            {
                result.Status = LicenseStatus.NoLicense;
                result.StatusCodeString = "EMPTY_RESPONSE";
                result.Message = "Máy chủ trả về phản hồi rỗng.";
                return result;
            }

            // A signature made only of whitespace counts as missing.
            if (!dict.ContainsKey("rsa_signature") || dict["rsa_signature"] == null ||
                string.IsNullOrWhiteSpace(dict["rsa_signature"]!.ToString()))
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "UNSIGNED_SERVER_RESPONSE";
                result.Message = "Máy chủ trả về dữ liệu chưa được ký số. Kích hoạt đã bị từ chối để bảo vệ bản quyền.";
                return result;
            }

            if (!VerifyBrivinexSignature(dict, dict["rsa_signature"]!.ToString()!))
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "TAMPERED_SERVER_RESPONSE";
                result.Message = "Phản hồi từ máy chủ không hợp lệ hoặc đã bị can thiệp.";
                return result;
            }

            // Uppercased so "active" and "Active" match the cases below; a missing status becomes
            // an empty string and falls to the default case.
            string statusCode = GetString(dict, "status").ToUpperInvariant();
            result.StatusCodeString = statusCode;
            // Ownership is checked only for success codes; ACTIVE requires the response to name a
            // HWID, while TRIAL_ACTIVE may omit it.
            if ((statusCode == "ACTIVE" || statusCode == "TRIAL_ACTIVE") &&
                !ResponseBelongsTo(dict, hwid, licenseKey, statusCode == "ACTIVE"))
            {
                result.Status = LicenseStatus.Invalid;
                result.StatusCodeString = "MISMATCHED_SERVER_RESPONSE";
                result.Message = "Phản hồi bản quyền không dành cho máy tính hoặc mã bản quyền này. Kích hoạt đã bị từ chối.";
                return result;
            }
            result.CustomerName = GetString(dict, "customer_name");
            result.PlanCode = GetString(dict, "plan_code");
            // plan_code wins; the older "type" field is used only when plan_code is missing or
            // empty.
            if (string.IsNullOrEmpty(result.PlanCode))
            {
                result.PlanCode = GetString(dict, "type");
            }
            result.ExpiresAt = GetString(dict, "expires_at");
            result.Message = GetString(dict, "message");

            // Accepts any value whose text is an integer, so 12 and "12" both give 12; a missing
            // or non-integer value leaves DaysLeft at its default.
            if (dict.ContainsKey("days_left"))
            {
                object dlObj = dict["days_left"];
                if (dlObj != null && int.TryParse(dlObj.ToString(), out int dl))
                {
                    result.DaysLeft = dl;
                }
            }

            // Several server codes map to one LicenseStatus; where a code has a fallback message,
            // a non-empty server message takes priority over it.
            switch (statusCode)
            {
                case "ACTIVE":
                    result.Status = LicenseStatus.Active;
                    result.IsSuccess = true;
                    break;

                case "TRIAL_ACTIVE":
                    result.Status = LicenseStatus.Active;
                    result.IsSuccess = true;
                    break;

                case "KEY_EXPIRED":
                    result.Status = LicenseStatus.Expired;
                    result.Message = string.IsNullOrEmpty(result.Message) ? "Mã bản quyền đã hết hạn sử dụng." : result.Message;
                    break;

                case "KEY_LOCKED":
                case "KEY_REVOKED":
                case "KEY_BLOCKED":
                case "LICENSE_SUSPENDED":
                    result.Status = LicenseStatus.Locked;
                    result.Message = string.IsNullOrEmpty(result.Message) ? "Mã bản quyền đã bị khóa bởi Quản trị viên!" : result.Message;
                    break;

                case "MAX_DEVICES_EXCEEDED":
                case "MAX_DEVICES_REACHED":
                    result.Status = LicenseStatus.MaxDevices;
                    result.Message = string.IsNullOrEmpty(result.Message) ? "Mã bản quyền đã đạt số lượng thiết bị tối đa cho phép." : result.Message;
                    break;

                case "DEVICE_BLOCKED":
                case "DEVICE_TRANSFERRED":
                    result.Status = LicenseStatus.DeviceBlocked;
                    result.Message = string.IsNullOrEmpty(result.Message) ? "Bản quyền này đã được chuyển sang thiết bị mới. Thiết bị này không còn quyền sử dụng V-Format!" : result.Message;
                    break;

                case "KEY_INVALID":
                case "INVALID":
                case "KEY_NOT_FOUND":
                    result.Status = LicenseStatus.Invalid;
                    result.Message = string.IsNullOrEmpty(result.Message) ? "Mã bản quyền không tồn tại hoặc không chính xác." : result.Message;
                    break;

                // Unrecognized codes become NoLicense while keeping the server's code in
                // StatusCodeString and its message.
                default:
                    result.Status = LicenseStatus.NoLicense;
                    break;
            }

            return result;
        }

        /// <summary>
        /// HWIDs are compared trimmed and case-insensitively; an empty response HWID passes only
        /// when requireHwid is false. Keys are compared after CleanLicenseKey, and an empty key on
        /// either side passes.
        /// </summary>
        private static bool ResponseBelongsTo(Dictionary<string, object> dict,
            string hwid, string licenseKey, bool requireHwid)
        {
            string responseHwid = GetString(dict, "hwid").Trim();
            if (responseHwid.Length == 0)
            {
                if (requireHwid)
                {
                    return false;
                }
            }
            else if (!string.Equals(responseHwid, (hwid ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string responseKey = CleanLicenseKey(GetString(dict, "key"));
            string localKey = CleanLicenseKey(licenseKey);
            // Example: a response key "abcd-1234" matches a local "ABCD1234", since both clean to
            // "ABCD1234".
            return responseKey.Length == 0 || localKey.Length == 0 || responseKey == localKey;
        }
        private static string CleanLicenseKey(string? key)
        {
            // Uppercases, then removes every character outside A-Z and 0-9; null gives an empty
            // string.
            return Regex.Replace((key ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
        }

        /// <summary>
        /// Re-verifies a cached ACTIVE response's RSA signature without using the
        /// network and checks that it belongs to the given HWID and key. Bounds on
        /// verified_at are left to the caller.
        /// </summary>
        public static LicenseCheckResult? ReadCachedActiveResponse(string json,
            string hwid, string? licenseKey, out DateTime verifiedAt)
        {
            // Set first so every null return leaves the out value at DateTime.MinValue.
            verifiedAt = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                var serializer = new JavaScriptSerializer();
                var dict = serializer.Deserialize<Dictionary<string, object>>(json);
                if (dict == null || !dict.ContainsKey("rsa_signature") ||
                    dict["rsa_signature"] == null)
                {
                    return null;
                }
                // Tampering with any signed field invalidates the cache.
                if (!VerifyBrivinexSignature(dict, dict["rsa_signature"]!.ToString()!))
                {
                    return null;
                }
                // Only ACTIVE is accepted here, not TRIAL_ACTIVE.
                if (!string.Equals(GetString(dict, "status"), "ACTIVE",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                // The HWID is required; a null key becomes empty, which passes the key comparison.
                if (!ResponseBelongsTo(dict, hwid, licenseKey ?? "", true))
                {
                    return null;
                }
                // The timestamp must match this pattern exactly, so fractional seconds or a 'T'
                // separator fail; the parsed value has an unspecified DateTimeKind.
                if (!DateTime.TryParseExact(GetString(dict, "verified_at"),
                    "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime signedAt))
                {
                    return null;
                }
                verifiedAt = signedAt;
                string planCode = GetString(dict, "plan_code");
                if (string.IsNullOrEmpty(planCode))
                {
                    planCode = GetString(dict, "type");
                }
                // Descriptive fields come from the signed response, while key and HWID come from
                // the caller after they were matched above.
                return new LicenseCheckResult
                {
                    Status = LicenseStatus.Active,
                    StatusCodeString = "ACTIVE",
                    LicenseKey = licenseKey,
                    Hwid = hwid,
                    CustomerName = GetString(dict, "customer_name"),
                    PlanCode = planCode,
                    ExpiresAt = GetString(dict, "expires_at"),
                    VerifiedAt = signedAt,
                    IsSuccess = true
                };
            }
            catch
            {
                // Malformed JSON or any other error makes the cache unusable rather than throwing.
                return null;
            }
        }
        /// <summary>
        /// The signed text is rebuilt from the response: both signature keys are dropped (matched
        /// case-insensitively), the rest are serialized in ordinal key order, and the UTF-8 bytes
        /// are checked with RSA PKCS#1 v1.5 over SHA-256. The server must produce byte-identical
        /// JSON for the check to pass.
        /// </summary>
        private static bool VerifyBrivinexSignature(Dictionary<string, object> dict, string serverSig)
        {
            try
            {
                // Create a Case-Sensitive (Ordinal) Sorted Dictionary
                var filteredDict = new SortedDictionary<string, object>(Comparer<string>.Create(StringComparer.Ordinal.Compare));
                // Ordinal order puts uppercase before lowercase, e.g. "Zeta" sorts before "alpha".
                foreach (var item in dict)
                {
                    if (!item.Key.Equals("signature", StringComparison.OrdinalIgnoreCase) &&
                        !item.Key.Equals("rsa_signature", StringComparison.OrdinalIgnoreCase))
                    {
                        filteredDict[item.Key] = item.Value;
                    }
                }

                var serializer = new JavaScriptSerializer();
                // Nested values are serialized as they were deserialized, so their text must also
                // match what the server signed.
                string jsonStr = serializer.Serialize(filteredDict);

                // Convert signature from Base64 to raw bytes
                byte[] signatureBytes = Convert.FromBase64String(serverSig);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Server RSA public key (modulus and exponent)
                    string xmlPublicKey = "<RSAKeyValue>" +
                        "<Modulus>uVOdgqa2R6F9uISawTrZnQMBULMZB8Oi3Fx3DaPXTf5DORvfAVqCjquRaHzY6e9uwR3LU+Dc7GWYiwqSF8mV4iAY8p2StFADujkjPjHDKGa/ywQ91Dhrg5Hkk9E1fYmLxuUnmf4q47m1qbP09xg/EOOCDEEMSuQBArliY2Oxuhi5GaMNGkcH+O45v4sq6OcKst7CRQ4CZbP/yU69vlv8FegwD8iS35BSEReD9OG6t7oblXUscuOhapPf3Y9iXYz71zEGOKmti+MAEZJFlXz2XkMao56ZdpyjbnDwr/Bzo2h/hSOw/K/qWbmgdciAM2e4mP3E2rwf0ROGvTRpiay9dQ==</Modulus>" +
                        "<Exponent>AQAB</Exponent>" +
                        "</RSAKeyValue>";

                    // Only the public key is loaded, so this instance can verify but not sign.
                    rsa.FromXmlString(xmlPublicKey);

                    // SHA-256 is passed to VerifyData by its OID
                    string sha256Oid = CryptoConfig.MapNameToOID("SHA256");
                    bool exactVerify = rsa.VerifyData(Encoding.UTF8.GetBytes(jsonStr), sha256Oid, signatureBytes);
                    if (exactVerify)
                    {
                        return true;
                    }

                    // Retry with the escapes \u0026, \u0027, \u003c and \u003e
                    // (&, ', <, >) turned back into the raw character, unless
                    // the escape follows a backslash. Any other change still
                    // fails the check.
                    string normalized = Regex.Replace(jsonStr, @"(?<!\\)\\u00(26|27|3[cCeE])",
                        m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                    // The second attempt runs only when normalization changed the text, so an
                    // identical retry is skipped.
                    return normalized != jsonStr && rsa.VerifyData(
                        Encoding.UTF8.GetBytes(normalized), sha256Oid, signatureBytes);
                }
            }
            catch
            {
                // Malformed Base64, a bad key or any other exception counts as an invalid
                // signature.
                return false;
            }
        }

        /// <summary>
        /// Values are returned as their ToString text, so a number 5 gives "5" and a boolean true
        /// gives "True"; a missing or null value gives an empty string.
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            if (dict != null && dict.ContainsKey(key) && dict[key] != null)
            {
                return dict[key]!.ToString()!;
            }
            return string.Empty;
        }
    }
}
