/*
 * Contract for applying a formatting profile: select the active profile by id or rule pack, detect
 * a rule pack from sample text, classify each paragraph into a semantic role from its text,
 * position and table context, then look up that role's style; RuleSeverity ranks findings from
 * Info to Critical.
 */
using MelleRix.Core.Enums;
using MelleRix.Core.Personalization;
using MelleRix.Core.Models;

namespace MelleRix.Core.Interfaces
{
public interface IRuleEngine
{
    ProfileModel ActiveProfile { get; }
    UserPersonalization Personalization { get; }

    void SetActiveProfile(string profileId);
    void SetActiveProfile(RulePackType rulePack);

    RulePackType DetectRulePack(string sampleText);
    RulePackDetectionResult DetectRulePackDetailed(string sampleText);

    SemanticRole ClassifyParagraph(string text, int paragraphIndex, int totalParagraphs, bool isInTable);
    ComponentStyle GetComponentStyle(SemanticRole role);

    void UpdatePersonalization(UserPersonalization personalization);
}

public enum RuleSeverity
{
    Info,
    Minor,
    Major,
    Critical
}
}
