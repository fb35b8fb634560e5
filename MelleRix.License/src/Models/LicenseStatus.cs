/*
 * Lists the states a license check can report, such as offline-active or expired.
 */
namespace MelleRix.License.Models
{
    public enum LicenseStatus
    {
        NoLicense,
        Active,
        OfflineActive,
        GracePeriod,
        Expired,
        Locked,
        MaxDevices,
        Invalid,
        DeviceBlocked
    }
}
