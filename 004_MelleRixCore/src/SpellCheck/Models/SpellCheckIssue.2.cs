using MelleRix.Core.Models;
using System.Collections.Generic;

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

/// <summary>
/// Order matters: Error is the default value and the most severe level.
/// </summary>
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

/// <summary>
/// Start and End are offsets in the original paragraph text, with End exclusive, as used by
/// Substring.
/// </summary>
public class SpellCheckIssue
{
    public int Start { get; set; }
    public int End { get; set; }
    public int ParagraphIndex { get; set; }
    public string Original { get; set; }
    public SpellCheckIssueType Type { get; set; }
    public SpellCheckSeverity Severity { get; set; }
    public List<SpellSuggestion> Suggestions { get; set; } = new List<SpellSuggestion>();
    public string Description { get; set; }
    public string ContextSnippet { get; set; }
}
}
