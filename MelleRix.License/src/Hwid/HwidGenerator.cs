using System;
using System.Management;

namespace MelleRix.License.Hwid
{
    /// <summary>
    /// Dịch vụ tính toán Mã định danh phần cứng (HWID) duy nhất của máy tính.
    /// Kết hợp Serial ổ đĩa hệ thống (C:), Mã sản phẩm CPU và Serial Bo mạch chủ.
    /// </summary>
    public static class HwidGenerator
    {
        /// <summary>
        /// The value is computed once per process and then reused, including the fallback form.
        /// </summary>
        private static string? _cachedHwid;

        /// <summary>
        /// Lấy chuỗi HWID định danh máy tính theo định dạng: CPUID-MBSERIAL-DISKSERIAL
        /// </summary>
        public static string GetMachineHwid()
        {
            // Later calls return the cached value without querying WMI again, so hardware changes
            // show only after a restart.
            if (!string.IsNullOrEmpty(_cachedHwid)) return _cachedHwid!;

            string cpuId = "";
            string mbSerial = "";
            string diskSerial = "";

            try
            {
                // 1. Đọc CPU ProcessorId
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["ProcessorId"] != null)
                        {
                            cpuId = obj["ProcessorId"].ToString()!.Trim();
                            break;
                        }
                    }
                }

                // 2. Đọc Serial Bo mạch chủ (Motherboard BaseBoard Serial)
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["SerialNumber"] != null)
                        {
                            mbSerial = obj["SerialNumber"].ToString()!.Trim();
                            break;
                        }
                    }
                }

                // 3. Đọc Serial Ổ đĩa hệ thống (VolumeSerialNumber của ổ C:)
                using (var searcher = new ManagementObjectSearcher("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (obj["VolumeSerialNumber"] != null)
                        {
                            diskSerial = obj["VolumeSerialNumber"].ToString()!.Trim();
                            break;
                        }
                    }
                }

                // Missing parts get fixed placeholders, so a machine that reports nothing still
                // produces a stable three-part HWID.
                if (string.IsNullOrEmpty(cpuId)) cpuId = "CPU0";
                if (string.IsNullOrEmpty(mbSerial)) mbSerial = "MB0";
                if (string.IsNullOrEmpty(diskSerial)) diskSerial = "DSK0";

                // Cấu trúc HWID: [CPU]-[MAINBOARD]-[DISK]
                string rawHwid = $"{cpuId}-{mbSerial}-{diskSerial}".ToUpperInvariant().Replace(" ", "").Replace("/", "").Replace("\\", "");
                
                // Chuẩn hóa độ dài: lấy tối đa 28 ký tự
                if (rawHwid.Length > 28)
                {
                    _cachedHwid = rawHwid.Substring(0, 28);
                }
                else
                {
                    _cachedHwid = rawHwid;
                }

                return _cachedHwid!;
            }
            catch
            {
                // Phương án dự phòng: sử dụng Tên máy + Tên người dùng Windows
                string fallback = $"{Environment.MachineName.ToUpperInvariant()}-{Environment.UserName.ToUpperInvariant()}";
                _cachedHwid = $"PC-{fallback}";
                return _cachedHwid;
            }
        }
    }
}
