/*
 * Print layout choice between single-sided and two-sided mirrored printing.
 */
namespace MelleRix.Core.Enums
{
public enum PrintLayoutMode
{
    SingleSided,
    TwoSidedMirror
}
}
