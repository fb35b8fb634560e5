using System;

namespace MelleRix.License.Models
{
    /// <summary>
    /// Kết quả trả về từ việc kiểm tra giấy phép (từ Server hoặc Offline).
    /// </summary>
    public class LicenseCheckResult
    {
        public LicenseStatus Status { get; set; }
        public string StatusCodeString { get; set; }
        public string LicenseKey { get; set; }
        public string Hwid { get; set; }
        public string CustomerName { get; set; }
        public string PlanCode { get; set; }
        public int DaysLeft { get; set; }
        public string ExpiresAt { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Only set explicitly on success paths; the constructor defaults to false so every new
        /// result denies use.
        /// </summary>
        public bool IsSuccess { get; set; }   // Có được phép sử dụng phần mềm hay không
        public bool IsOffline { get; set; }
        public DateTime VerifiedAt { get; set; }
        /// <summary>Bản sao đã ký gần nhất để chạy đệm ngoại tuyến có giới hạn.</summary>
        public string SignedResponse { get; set; }

        public LicenseCheckResult()
        {
            Status = LicenseStatus.NoLicense;
            StatusCodeString = "NO_LICENSE";
            LicenseKey = string.Empty;
            Hwid = string.Empty;
            CustomerName = string.Empty;
            PlanCode = string.Empty;
            DaysLeft = 0;
            ExpiresAt = string.Empty;
            Message = string.Empty;
            IsSuccess = false;
            IsOffline = false;
            // Local time, not UTC; the grace logic uses a separate verification time returned with
            // the signed cache.
            VerifiedAt = DateTime.Now;
        }

        /// <summary>
        /// Kiểm tra xem giấy phép có hợp lệ hoàn toàn để cấp quyền sử dụng hay không.
        /// { ACTIVE, OFFLINE_ACTIVE, GRACE_PERIOD } được xem là trạng thái HỢP LỆ (Licensed).
        /// Các trạng thái còn lại đều bị khóa.
        /// </summary>
        public bool IsLicensed
        {
            get
            {
                // Unlike IsSuccess, this looks only at Status, so a result can be licensed here
                // while IsSuccess is false.
                return Status == LicenseStatus.Active || 
                       Status == LicenseStatus.OfflineActive || 
                       Status == LicenseStatus.GracePeriod;
            }
        }
    }
}
