/*
 * Defines the states a device can be in when it asks to move its license to another machine.
 */
namespace MelleRix.License.Models
{
    public enum DeviceTransferState
    {
        Unknown,
        Eligible,
        NoCredits,
        OfflineLicense,
        TimedPlan,
        NotActivated,
        Transferred,
        Blocked,
        TransferDone
    }
}
