/*
 * Token categories; the spell check service's dictionary pass examines only Word tokens.
 */
namespace MelleRix.Core.SpellCheck.Models
{
public enum TokenType
{
    Word,
    Protected,
    ProperName,
    Abbreviation,
    ForeignTerm,
    Number,
    Punctuation,
    Whitespace
}
}
