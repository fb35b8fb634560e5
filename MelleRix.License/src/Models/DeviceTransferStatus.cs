/*
 * Carries the result of a device-transfer query or execution: a state, the raw server code, credit
 * details, the request state, a message and a network-error flag. Each factory fills State and
 * either Message or ServerCode. All other fields keep the constructor defaults, where strings are
 * empty rather than null.
 */
using System;

namespace MelleRix.License.Models
{
    /// <summary>
    /// Kết quả kiểm tra/thực hiện luồng đổi máy. Không gộp trạng thái từ máy chủ
    /// với dữ liệu cục bộ để caller biết rõ trạng thái nào đã được xác nhận.
    /// </summary>
    public class DeviceTransferStatus
    {
        public DeviceTransferState State { get; set; }
        public string ServerCode { get; set; }
        public bool CreditsKnown { get; set; }
        public int CreditsRemaining { get; set; }
        public bool CanBuyCredits { get; set; }
        public bool AwaitingNewDevice { get; set; }
        public string RequestState { get; set; }
        public string Message { get; set; }
        public bool IsNetworkError { get; set; }

        /// <summary>
        /// Strings start empty so callers can compare them without checking for null.
        /// </summary>
        public DeviceTransferStatus()
        {
            State = DeviceTransferState.Unknown;
            ServerCode = string.Empty;
            RequestState = string.Empty;
            Message = string.Empty;
        }

        public static DeviceTransferStatus FromState(
            DeviceTransferState state, string message)
        {
            return new DeviceTransferStatus { State = state, Message = message ?? string.Empty };
        }

        /// <summary>
        /// Matching uses the upper-case form, and a null code is treated as empty. Matched results
        /// keep the code as it was passed in. Unmatched codes map to Unknown, and a null code is
        /// stored as empty.
        /// </summary>
        public static DeviceTransferStatus FromServerCode(string code)
        {
            switch ((code ?? string.Empty).ToUpperInvariant())
            {
                case "ELIGIBLE": return new DeviceTransferStatus { State = DeviceTransferState.Eligible, ServerCode = code };
                case "NO_CREDITS": return new DeviceTransferStatus { State = DeviceTransferState.NoCredits, ServerCode = code };
                case "OFFLINE_LICENSE": return new DeviceTransferStatus { State = DeviceTransferState.OfflineLicense, ServerCode = code };
                case "TIMED_PLAN": return new DeviceTransferStatus { State = DeviceTransferState.TimedPlan, ServerCode = code };
                case "DEVICE_NOT_BOUND": return new DeviceTransferStatus { State = DeviceTransferState.NotActivated, ServerCode = code };
                case "DEVICE_TRANSFERRED": return new DeviceTransferStatus { State = DeviceTransferState.Transferred, ServerCode = code };
                case "TRANSFER_DONE": return new DeviceTransferStatus { State = DeviceTransferState.TransferDone, ServerCode = code };
                // These four codes all collapse into a single Blocked state.
                case "KEY_LOCKED": case "KEY_INVALID": case "DEVICE_BLOCKED": case "PRODUCT_NOT_SUPPORTED":
                    return new DeviceTransferStatus { State = DeviceTransferState.Blocked, ServerCode = code };
                default: return new DeviceTransferStatus { State = DeviceTransferState.Unknown, ServerCode = code ?? string.Empty };
            }
        }
    }
}
