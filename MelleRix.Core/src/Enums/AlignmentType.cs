/*
 * Lists the four paragraph alignment choices: left, center, right, justified.
 */
namespace MelleRix.Core.Enums
{
public enum AlignmentType
{
    Left,
    Center,
    Right,
    Justify
}
}
