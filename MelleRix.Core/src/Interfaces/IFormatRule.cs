/*
 * Describes one formatting rule: its id, owning rule pack, name, source reference, severity and
 * whether it can fix itself automatically.
 */
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Personalization;

namespace MelleRix.Core.Interfaces
{
public interface IFormatRule
{
    string RuleId { get; }
    RulePackType RulePack { get; }
    string Name { get; }
    string Description { get; }
    string SourceReference { get; }
    RuleSeverity Severity { get; }
    bool CanAutoFix { get; }
}
}
