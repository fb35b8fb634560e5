/*
 * Decides whether this machine may use the product by combining license data kept in registry
 * storage, signed offline codes and answers from the license server, and keeps the latest verdict
 * in memory. CheckLicenseAtStartup works in a fixed order: the transferred mark, then the blocked
 * mark, then an offline code, then an online check that can fall back to a signed cached answer
 * during a network error, and finally no license. IsLicenseActive reuses the in-memory verdict for
 * up to 15 minutes before it runs that startup check again. The activation, device-transfer and
 * deactivation methods write to storage first and then replace the in-memory verdict.
 */
using System;
using System.Globalization;
using MelleRix.License.Client;
using MelleRix.License.Hwid;
using MelleRix.License.Models;
using MelleRix.License.Offline;
using MelleRix.License.Storage;

namespace MelleRix.License
{
    /// <summary>
    /// Lớp điều phối quản trị bản quyền chính của DLL MelleRix.License.
    /// Tuân thủ chặt chẽ kịch bản Catch-22, cơ chế Grace Period 7 ngày và kiểm định ngoại tuyến.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Số ngày bản sao đã ký gần nhất được chấp nhận khi máy chủ Brivinex tạm thời không phản hồi.
        /// </summary>
        public const int GracePeriodDays = 7;

        /// <summary>
        /// Shared by the startup transferred branch, the transfer status queries and
        /// ApplyTransferredLocally, so every path that reports a transferred device shows the same
        /// text.
        /// </summary>
        public const string TransferredMessage =
            "Bản quyền V-Format trên máy tính này đã được chuyển sang máy khác. " +
            "Bạn có thể nhập mã bản quyền trên máy tính mới để tiếp tục sử dụng.";

        /// <summary>
        /// Created once in the constructor and used for every server call: check, activate,
        /// transfer status, transfer execution and purchase link.
        /// </summary>
        private readonly BrivinexClient _client;
        private LicenseCheckResult _status;
        private DateTime _statusCheckedAtUtc;
        /// <summary>
        /// Every assignment goes through this setter, which also records the UTC time of the
        /// assignment. IsLicenseActive depends on that time for its 15-minute reuse window, so
        /// writing _status directly would leave a stale timestamp behind.
        /// </summary>
        private LicenseCheckResult _currentStatus
        {
            get { return _status; }
            set
            {
                _status = value;
                _statusCheckedAtUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Succeeds only when a verification time exists, is not later than now, is younger than
        /// maximumDays, and the license it covers has not expired. The remaining days are rounded
        /// up: with maximumDays 7 and an age of 2.3 days, the result is Ceiling(4.7) = 5.
        /// </summary>
        internal static bool IsCacheWithinGrace(
            DateTime now,
            DateTime? verified,
            string expiresAt,
            string plan,
            int maximumDays,
            out int daysLeft)
        {
            daysLeft = 0;
            if (!verified.HasValue) return false;
            TimeSpan age = now - verified.Value;
            // A negative age means the stored verification time is later than now, so that cache
            // is refused rather than given extra days.
            if (age.TotalSeconds < 0 || age.TotalDays >= maximumDays ||
                !HasUnexpiredLicense(now, expiresAt, plan))
                return false;
            daysLeft = (int)Math.Ceiling(maximumDays - age.TotalDays);
            return true;
        }

        /// <summary>
        /// The values "Vĩnh viễn" and "9999-12-31" always count as permanent. An empty expiry
        /// counts as permanent only when the plan is LIFETIME, compared without regard to case. Any
        /// other value must parse with one of the fixed invariant-culture formats, and a value that
        /// does not parse counts as expired.
        /// </summary>
        internal static bool HasUnexpiredLicense(DateTime now, string expiresAt, string plan)
        {
            string value = (expiresAt ?? "").Trim();
            if (value == "Vĩnh viễn" || value == "9999-12-31" ||
                (string.IsNullOrEmpty(value) &&
                 string.Equals(plan, "LIFETIME", StringComparison.OrdinalIgnoreCase)))
                return true;
            DateTime expires;
            string[] formats = { "yyyy-MM-dd", "dd/MM/yyyy", "yyyy-MM-dd HH:mm:ss",
                                 "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK", "o" };
            if (!DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture,
                                        DateTimeStyles.AllowWhiteSpaces, out expires))
                return false;
            // Values of up to 10 characters carry no time, so they are compared by calendar day
            // and the expiry day itself is still valid. Longer values include a time and are
            // compared as UTC instants, where the license must still be strictly before its
            // expiry.
            return value.Length <= 10
                ? now.Date <= expires.Date
                : now.ToUniversalTime() < expires.ToUniversalTime();
        }

        /// <summary>
        /// Lấy trạng thái giấy phép hiện tại trong bộ nhớ.
        /// </summary>
        public LicenseCheckResult CurrentStatus
        {
            // Returns the stored verdict as it is, without checking storage or the server again.
            get { return _currentStatus; }
        }

        /// <summary>
        /// Khởi tạo LicenseManager.
        /// </summary>
        /// <param name="customBaseUrl">URL cơ sở tùy chỉnh của Admin API (để trống sẽ sử dụng mặc định trong BrivinexClient.cs)</param>
        public LicenseManager(string customBaseUrl = null)
        {
            _client = new BrivinexClient(customBaseUrl);
            // Starts with the default NoLicense result, which also stamps the check time through
            // the setter.
            _currentStatus = new LicenseCheckResult();
        }

        /// <summary>
        /// Lấy mã HWID định danh máy tính hiện tại.
        /// </summary>
        public string GetMachineHwid()
        {
            return HwidGenerator.GetMachineHwid();
        }

        /// <summary>
        /// Lấy mã bản quyền đã lưu trong Registry chip (để hiển thị khi Reset các phần mềm).
        /// </summary>
        public string GetSavedLicenseKey()
        {
            return RegistryLicenseStorage.GetLicenseKey();
        }

        /// <summary>
        /// Kiểm tra nhanh xem máy tính hiện tại có đang được cấp phép sử dụng hay không.
        /// </summary>
        public bool IsLicenseActive(out string message)
        {
            message = "";
            // The fast path needs all of these: a successful verdict, no blocked mark, no pending
            // transfer request, one of the three usable statuses, a check time that is not in the
            // future and less than 15 minutes old, and an expiry not yet passed on the local
            // clock. If any one fails, the code falls through to a full check.
            if (_currentStatus != null && _currentStatus.IsSuccess &&
                !RegistryLicenseStorage.IsBlocked() &&
                string.IsNullOrEmpty(RegistryLicenseStorage.GetPendingTransferRequestId()) &&
                (_currentStatus.Status == LicenseStatus.Active ||
                 _currentStatus.Status == LicenseStatus.OfflineActive ||
                 _currentStatus.Status == LicenseStatus.GracePeriod) &&
                DateTime.UtcNow >= _statusCheckedAtUtc &&
                DateTime.UtcNow - _statusCheckedAtUtc < TimeSpan.FromMinutes(15) &&
                HasUnexpiredLicense(DateTime.Now, _currentStatus.ExpiresAt,
                                    _currentStatus.PlanCode))
                return true;
            // The full check also replaces _currentStatus, so the next call can take the fast path
            // again.
            LicenseCheckResult result = CheckLicenseAtStartup();
            if (result.IsSuccess && (result.Status == LicenseStatus.Active || result.Status == LicenseStatus.OfflineActive || result.Status == LicenseStatus.GracePeriod))
            {
                return true;
            }
            // Used when the result carries a null message.
            message = result.Message ?? "Chưa kích hoạt bản quyền V-Format.";
            return false;
        }

        /// <summary>
        /// Kiểm tra bản quyền khi khởi động: xác thực mã ngoại tuyến hoặc hỏi máy chủ;
        /// khi mất mạng, bản sao đã ký gần nhất được dùng trong thời gian ân hạn.
        /// </summary>
        public LicenseCheckResult CheckLicenseAtStartup()
        {
            string hwid = GetMachineHwid();
            string licenseKey = RegistryLicenseStorage.GetLicenseKey();
            string offlineCode = RegistryLicenseStorage.GetOfflineCode();
            // The transferred mark is checked before the blocked mark, so a device with both marks
            // reports DEVICE_TRANSFERRED. Neither branch contacts the server.
            if (RegistryLicenseStorage.IsMarkedTransferred())
            {
                _currentStatus = new LicenseCheckResult
                {
                    Status = LicenseStatus.DeviceBlocked,
                    StatusCodeString = "DEVICE_TRANSFERRED",
                    Hwid = hwid,
                    LicenseKey = licenseKey,
                    Message = TransferredMessage
                };
                return _currentStatus;
            }

            if (RegistryLicenseStorage.IsBlocked())
            {
                _currentStatus = new LicenseCheckResult
                {
                    Status = LicenseStatus.Locked,
                    StatusCodeString = "KEY_LOCKED",
                    Hwid = hwid,
                    LicenseKey = licenseKey,
                    Message = "Bản quyền này đã bị khóa hoặc tạm dừng bởi Quản trị viên!"
                };
                return _currentStatus;
            }

            // 1. Kiểm tra chế độ bản quyền Offline (chưa kết nối mạng)
            if (RegistryLicenseStorage.IsOfflineLicense() || 
                (!string.IsNullOrEmpty(offlineCode) && !string.IsNullOrEmpty(licenseKey)))
            {
                // The offline route is taken when storage flags an offline license, or when both a
                // key and an offline code are stored. This route never reaches the server.
                LicenseCheckResult offlineResult =
                    OfflineLicenseValidator.VerifyOfflineCode(licenseKey, hwid, offlineCode);
                if (offlineResult.Status == LicenseStatus.OfflineActive)
                {
                    _currentStatus = offlineResult;
                    return _currentStatus;
                }

                // A legacy code keeps its own purge reason. Every other failure, including an
                // expired code, is recorded as KEY_TAMPERED.
                RegistryLicenseStorage.PurgeLicenseCache(
                    offlineResult.StatusCodeString == "LEGACY_OFFLINE_CODE"
                        ? "LEGACY_OFFLINE_CODE"
                        : "KEY_TAMPERED",
                    false);
                _currentStatus = offlineResult;
                return _currentStatus;
            }
            else if (!string.IsNullOrEmpty(licenseKey))
            {
                RegistryLicenseStorage.GetCachedPlanType();
                RegistryLicenseStorage.GetCachedExpiresAt();
                // This stored status is read here and only used later, in the network-error
                // branch, to decide whether a grace period is allowed.
                string cachedStatus = RegistryLicenseStorage.GetCachedStatus();

                // 2. Kết nối máy chủ Brivinex để xác thực realtime (hoặc quyết định khởi động lại nền tảng Grace Period)
                LicenseCheckResult serverResult = _client.CheckLicense(hwid, licenseKey, null);

                // A fresh Active answer clears any pending transfer and stores both the plain
                // cache and the signed copy. The signed copy is what later grace checks read.
                if (serverResult.Status == LicenseStatus.Active)
                {
                    RegistryLicenseStorage.ClearPendingTransferRequest();
                    RegistryLicenseStorage.SaveLicenseCache(licenseKey, "ACTIVE", serverResult.PlanCode, serverResult.CustomerName, serverResult.ExpiresAt, serverResult.DaysLeft);
                    RegistryLicenseStorage.SaveSignedActiveResponse(serverResult.SignedResponse);
                    _currentStatus = serverResult;
                    return _currentStatus;
                }
                else if (serverResult.Status == LicenseStatus.Locked || serverResult.Status == LicenseStatus.DeviceBlocked || serverResult.Status == LicenseStatus.Invalid ||
                         serverResult.StatusCodeString == "KEY_INVALID" || serverResult.StatusCodeString == "KEY_REVOKED" || serverResult.StatusCodeString == "KEY_BLOCKED" ||
                         serverResult.StatusCodeString == "DEVICE_TRANSFERRED")
                {
                    if (serverResult.StatusCodeString == "DEVICE_TRANSFERRED")
                    {
                        // Once the transferred mark is written, later startups stop at the first
                        // branch without calling the server.
                        RegistryLicenseStorage.MarkDeviceTransferred();
                        serverResult.Message = TransferredMessage;
                        _currentStatus = serverResult;
                        return _currentStatus;
                    }
                    // Every other rejection purges the cached license, using the server's status
                    // code as the reason.
                    RegistryLicenseStorage.PurgeLicenseCache(serverResult.StatusCodeString, false);
                    _currentStatus = serverResult;
                    return _currentStatus;
                }
                else if (serverResult.Status == LicenseStatus.Expired)
                {
                    // The key stays cached but marked KEY_EXPIRED with zero days. Because the
                    // stored status is then not ACTIVE, a later network error cannot start a grace
                    // period.
                    RegistryLicenseStorage.SaveLicenseCache(licenseKey, "KEY_EXPIRED", serverResult.PlanCode, serverResult.CustomerName, serverResult.ExpiresAt, 0);
                    _currentStatus = serverResult;
                    return _currentStatus;
                }
                else if (serverResult.StatusCodeString == "NETWORK_ERROR")
                {
                    DateTime verifiedAtUtc;
                    // The signed copy is checked against this hwid and key. The time it was
                    // verified is returned through verifiedAtUtc.
                    LicenseCheckResult cachedResponse =
                        BrivinexClient.ReadCachedActiveResponse(
                            RegistryLicenseStorage.GetSignedActiveResponse(),
                            hwid, licenseKey, out verifiedAtUtc);
                    DateTime now = DateTime.Now;
                    // A verification time up to one hour ahead of now is set to now, so it counts
                    // as an age of zero. A time further ahead is kept as it is, and
                    // IsCacheWithinGrace then rejects it as a negative age.
                    if (cachedResponse != null && verifiedAtUtc > now &&
                        verifiedAtUtc - now < TimeSpan.FromHours(1))
                        verifiedAtUtc = now;
                    int daysLeft;
                    bool hasPendingTransfer =
                        !string.IsNullOrEmpty(RegistryLicenseStorage.GetPendingTransferRequestId());
                    // While a transfer request is pending, the grace period is never used. The
                    // network-error result is returned with a message asking the user to
                    // reconnect.
                    if (hasPendingTransfer)
                    {
                        serverResult.Message =
                            "Đang chờ xác nhận kết quả đổi máy. Vui lòng kết nối Internet, " +
                            "mở mục Bản quyền và chọn Làm mới.";
                        _currentStatus = serverResult;
                        return _currentStatus;
                    }
                    // A grace period needs three things: a readable signed copy, a stored status
                    // of ACTIVE, and a verification less than GracePeriodDays old for a license
                    // that has not expired.
                    if (cachedResponse != null && cachedStatus == "ACTIVE" &&
                        IsCacheWithinGrace(now, verifiedAtUtc, cachedResponse.ExpiresAt,
                                           cachedResponse.PlanCode,
                                           GracePeriodDays, out daysLeft))
                    {
                        // Here DaysLeft counts the grace days left, not the days left on the
                        // license itself.
                        _currentStatus = new LicenseCheckResult
                        {
                            Status = LicenseStatus.GracePeriod,
                            StatusCodeString = "GRACE_PERIOD",
                            LicenseKey = licenseKey,
                            Hwid = hwid,
                            CustomerName = cachedResponse.CustomerName,
                            PlanCode = cachedResponse.PlanCode,
                            ExpiresAt = cachedResponse.ExpiresAt,
                            DaysLeft = daysLeft,
                            IsSuccess = true,
                            Message = "Đang chạy chế độ đệm ngoại tuyến. Còn " + daysLeft +
                                      " ngày trước khi cần kết nối lại máy chủ Brivinex."
                        };
                        return _currentStatus;
                    }
                    serverResult.Message =
                        "Không thể xác minh bản quyền ngoại tuyến. Vui lòng kết nối Internet " +
                        "để làm mới bản quyền.";
                }
                // Any other server answer is returned as it is, without touching storage.
                _currentStatus = serverResult;
                return _currentStatus;
            }
            else
            {
                // Reached only when storage holds neither a key nor an offline-license setup.
                _currentStatus = new LicenseCheckResult
                {
                    Status = LicenseStatus.NoLicense,
                    StatusCodeString = "NO_LICENSE",
                    Hwid = hwid,
                    Message = "Chưa kích hoạt bản quyền V-Format."
                };
                return _currentStatus;
            }
        }

        /// <summary>
        /// Thực hiện kích hoạt trực tuyến trên UI form.
        /// </summary>
        public LicenseCheckResult ActivateOnline(string licenseKey)
        {
            string hwid = GetMachineHwid();
            // The key is trimmed and changed to upper case so it is stored and sent in one
            // consistent form.
            string key = (licenseKey ?? "").Trim().ToUpperInvariant();

            // Lưu tạm vào Registry để hỗ trợ luồng Catch-22 nếu máy mới bị ngắt mạng
            if (!string.IsNullOrEmpty(key) && key.Length >= 6)
            {
                // The key is written before the server call and stays stored even if activation
                // fails. Keys shorter than 6 characters are never stored.
                RegistryLicenseStorage.SaveLicenseKey(key);
            }

            LicenseCheckResult result = _client.ActivateLicense(hwid, key, null);
            if (result.Status == LicenseStatus.Active)
            {
                // This mirrors the startup Active branch by storing both the cache and the signed
                // copy for later grace checks.
                RegistryLicenseStorage.SaveLicenseCache(key, "ACTIVE", result.PlanCode, result.CustomerName, result.ExpiresAt, result.DaysLeft);
                RegistryLicenseStorage.SaveSignedActiveResponse(result.SignedResponse);
            }
            else if (result.Status == LicenseStatus.Locked || result.Status == LicenseStatus.DeviceBlocked)
            {
                // Only Locked and DeviceBlocked answers purge storage. Other failures, such as
                // network errors, leave storage as it was.
                RegistryLicenseStorage.PurgeLicenseCache(result.StatusCodeString, false);
            }

            // Any result, including a failure, becomes the in-memory verdict.
            _currentStatus = result;
            return result;
        }

        /// <summary>
        /// Thực hiện kích hoạt ngoại tuyến bằng Mã xác nhận Offline.
        /// </summary>
        public LicenseCheckResult ActivateOffline(string licenseKey, string offlineCode)
        {
            string hwid = GetMachineHwid();
            string key = (licenseKey ?? "").Trim().ToUpperInvariant();
            // The code is only trimmed, because the validator takes care of case where it matters.
            string code = (offlineCode ?? "").Trim();

            LicenseCheckResult result = OfflineLicenseValidator.VerifyOfflineCode(key, hwid, code);
            if (result.Status == LicenseStatus.OfflineActive)
            {
                // Storing the key, hwid, code, expiry and plan makes later startups take the
                // offline branch.
                RegistryLicenseStorage.SaveOfflineLicense(key, hwid, code, result.ExpiresAt, result.PlanCode);
            }
            else
            {
                // Every failure, including an expired or legacy code, purges storage with the
                // reason KEY_TAMPERED.
                RegistryLicenseStorage.PurgeLicenseCache("KEY_TAMPERED", false);
            }

            _currentStatus = result;
            return result;
        }

        /// <summary>
        /// Returns true only when a pending request exists and its stored time is either missing or
        /// more than two minutes old.
        /// </summary>
        private static bool HasStalePendingTransfer()
        {
            if (string.IsNullOrEmpty(
                    RegistryLicenseStorage.GetPendingTransferRequestId()))
                return false;
            DateTime? pendingUtc =
                RegistryLicenseStorage.GetPendingTransferRequestTimeUtc();
            return !pendingUtc.HasValue ||
                   DateTime.UtcNow - pendingUtc.Value > TimeSpan.FromMinutes(2);
        }

        /// <summary>
        /// Lấy trạng thái đổi sang máy mới. Đây là truy vấn chính thức, không sử dụng
        /// bộ nhớ tạm.
        /// </summary>
        public DeviceTransferStatus GetDeviceTransferStatus()
        {
            string licenseKey = RegistryLicenseStorage.GetLicenseKey();
            // These three local checks answer without contacting the server: transferred, not
            // activated, and offline license.
            if (RegistryLicenseStorage.IsMarkedTransferred())
            {
                return DeviceTransferStatus.FromState(
                    DeviceTransferState.Transferred, TransferredMessage);
            }
            if (string.IsNullOrEmpty(licenseKey))
            {
                return DeviceTransferStatus.FromState(
                    DeviceTransferState.NotActivated, "");
            }
            if (RegistryLicenseStorage.IsOfflineLicense())
            {
                return DeviceTransferStatus.FromState(
                    DeviceTransferState.OfflineLicense, "");
            }

            string hwid = GetMachineHwid();
            string pendingRequestId =
                RegistryLicenseStorage.GetPendingTransferRequestId();
            DeviceTransferStatus status =
                _client.GetTransferStatus(hwid, licenseKey, pendingRequestId);
            // A network error is returned unchanged, and the pending request id stays stored for a
            // later retry.
            if (status.IsNetworkError)
                return status;

            if (!string.IsNullOrEmpty(pendingRequestId))
            {
                // If the server says the pending request was applied, or reports the device as
                // transferred, this machine is marked as transferred locally.
                if (status.RequestState == "applied" ||
                    status.State == DeviceTransferState.Transferred)
                {
                    ApplyTransferredLocally(hwid, licenseKey);
                    status.State = DeviceTransferState.Transferred;
                    status.Message = TransferredMessage;
                    return status;
                }
                if (status.RequestState == "not_found")
                {
                    // The server no longer knows this request, so its id is dropped. The next
                    // ExecuteDeviceTransfer then creates a new one.
                    RegistryLicenseStorage.ClearPendingTransferRequest();
                }
            }
            // A transfer reported by the server is applied locally even when there is no pending
            // request.
            if (status.State == DeviceTransferState.Transferred)
                ApplyTransferredLocally(hwid, licenseKey);
            return status;
        }

        /// <summary>
        /// Thực hiện đổi máy trên máy mới và khóa bản cũ trên server nếu còn phản hồi.
        /// </summary>
        public DeviceTransferStatus ExecuteDeviceTransfer()
        {
            string licenseKey = RegistryLicenseStorage.GetLicenseKey();
            // With no key, or with an offline license, no transfer is attempted and only the
            // current status is reported.
            if (string.IsNullOrEmpty(licenseKey) ||
                RegistryLicenseStorage.IsOfflineLicense())
            {
                return GetDeviceTransferStatus();
            }

            string hwid = GetMachineHwid();
            string requestId = RegistryLicenseStorage.GetPendingTransferRequestId();
            // An existing pending id is reused, so retries send the same request. A new id is
            // "VF-" followed by the GUID's 32 hex digits, and it is stored before the call.
            if (string.IsNullOrEmpty(requestId))
            {
                requestId = "VF-" + Guid.NewGuid().ToString("N");
                RegistryLicenseStorage.SavePendingTransferRequest(requestId);
            }
            DeviceTransferStatus status =
                _client.ExecuteTransfer(hwid, licenseKey, requestId);
            if (status.IsNetworkError)
                return status; // Vẫn giữ request_id đối với trường hợp mất mạng sau commit.
            // Any of these three success signals marks this machine as transferred and reports
            // TransferDone.
            if (status.State == DeviceTransferState.TransferDone ||
                status.State == DeviceTransferState.Transferred ||
                status.RequestState == "applied")
            {
                ApplyTransferredLocally(hwid, licenseKey);
                status.State = DeviceTransferState.TransferDone;
                return status;
            }

            // Any other answer from the server ends the request, so its stored id is cleared.
            RegistryLicenseStorage.ClearPendingTransferRequest();
            return status;
        }

        /// <summary>
        /// Đường dẫn Store DONATE.VN của sản phẩm hiện tại hoặc dự phòng trung tâm.
        /// </summary>
        public string GetTransferPurchaseUrl()
        {
            string licenseKey = RegistryLicenseStorage.GetLicenseKey();
            // The server is asked for a link only when an online key is stored and not blocked. A
            // missing or empty answer falls back to the fixed address.
            if (!string.IsNullOrEmpty(licenseKey) &&
                !RegistryLicenseStorage.IsOfflineLicense() &&
                !RegistryLicenseStorage.IsBlocked())
            {
                string serverUrl =
                    _client.GetTransferPurchaseLink(GetMachineHwid(), licenseKey);
                if (!string.IsNullOrEmpty(serverUrl))
                    return serverUrl;
            }
            return "https://license-store.example/mua-luot-doi-may";
        }

        /// <summary>
        /// Sets the same verdict as the startup transferred branch. After this, the IsLicenseActive
        /// fast path fails, and a full check stops at the transferred mark.
        /// </summary>
        private void ApplyTransferredLocally(string hwid, string key)
        {
            RegistryLicenseStorage.MarkDeviceTransferred();
            _currentStatus = new LicenseCheckResult
            {
                Status = LicenseStatus.DeviceBlocked,
                StatusCodeString = "DEVICE_TRANSFERRED",
                Hwid = hwid,
                LicenseKey = key,
                Message = TransferredMessage
            };
        }

        /// <summary>
        /// Hủy kích hoạt bản quyền (xóa sạch mã trong Registry chip).
        /// </summary>
        public void Deactivate()
        {
            // Storage is cleared first, and the new NoLicense verdict also stamps the check time.
            RegistryLicenseStorage.ClearLicense();
            _currentStatus = new LicenseCheckResult
            {
                Status = LicenseStatus.NoLicense,
                StatusCodeString = "NO_LICENSE",
                Hwid = GetMachineHwid(),
                Message = "Đã hủy kích hoạt bản quyền."
            };
        }
    }
}
