/*
 * Paper orientation, with portrait stored as 1 and landscape as 2.
 */
namespace MelleRix.Core.Enums
{
public enum PaperOrientation
{
    Portrait = 1,
    Landscape = 2
}
}
