/*
 * Dock positions for a custom task pane, valued 0 to 4 in declared order, so the order must match
 * the host's.
 */
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Core
{
    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft,
        msoCTPDockPositionTop,
        msoCTPDockPositionRight,
        msoCTPDockPositionBottom,
        msoCTPDockPositionFloating
    }
}
