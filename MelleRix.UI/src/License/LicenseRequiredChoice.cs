/*
 * Three choices a user can make when a license is required: close, enter key, or buy.
 */
using MelleRix.Core;
using MelleRix.License;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace MelleRix.UI.License
{
    public enum LicenseRequiredChoice
    {
        Close,
        EnterKey,
        Buy
    }
}
