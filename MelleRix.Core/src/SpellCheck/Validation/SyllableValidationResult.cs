/*
 * Syllable check outcomes, which the spell checker maps to different issue severities.
 */
namespace MelleRix.Core.SpellCheck.Validation
{
public enum SyllableValidationResult
{
    ValidSyllable,
    InvalidSyllable,
    ForeignOrUnknown
}
}
