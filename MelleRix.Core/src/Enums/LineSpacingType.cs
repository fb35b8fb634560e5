/*
 * Line spacing modes: three presets plus at-least, exact and multiple spacing.
 */
namespace MelleRix.Core.Enums
{
public enum LineSpacingType
{
    Single,
    OneAndHalf,
    Double,
    AtLeast,
    Exactly,
    Multiple
}
}
