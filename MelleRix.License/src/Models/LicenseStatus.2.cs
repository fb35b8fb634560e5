/*
 * Defines the license states that the license checks can report for this machine.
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
