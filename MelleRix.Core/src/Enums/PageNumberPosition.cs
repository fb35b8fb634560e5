/*
 * Page number placements, numbered from one: top or bottom, centered or right.
 */
namespace MelleRix.Core.Enums
{
public enum PageNumberPosition
{
    TopCenter = 1,
    TopRight = 2,
    BottomCenter = 3,
    BottomRight = 4
}
}
