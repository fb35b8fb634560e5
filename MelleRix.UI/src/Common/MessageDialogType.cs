/*
 * Severity or kind options for a message dialog: information, success, warning, error or question.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelleRix.UI.Common
{
    public enum MessageDialogType
    {
        Information,
        Success,
        Warning,
        Error,
        Question
    }
}
