namespace MelleRix.Core.Enums
{
/// <summary>
/// Describes how a heading line is underlined; None means no line.
/// </summary>
public enum UnderlineRuleType
{
    None,
    SolidFullWidth,       // Full-width solid underline under semantic content
    SolidOneThirdToHalf,  // Solid under One-third to half width centered (Nơi nhận D,M)
    FiveDashes,           // ----- dashes
    SolidFullCell         // Full column cell solid underline (Title table handling)
}
}
