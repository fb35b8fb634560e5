/*
 * Option sets for spell checking: the domain profile a check runs under, how serious an issue is,
 * and which kind of check raised it.
 */
namespace MelleRix.Core.SpellCheck.Models
{
public enum SpellCheckProfile
{
    Administrative,
    Military,
    Party,
    LegalNormative,
    EducationOrthography
}

public enum SpellCheckSeverity
{
    Error,
    Warning,
    Suggestion,
    Info
}

public enum SpellCheckIssueType
{
    Spelling,
    Capitalization,
    Abbreviation,
    Variant,
    Consistency,
    Repetition
}
}
