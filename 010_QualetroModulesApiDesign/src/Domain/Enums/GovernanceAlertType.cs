/*
 * Nine governance alert kinds serialized to JSON by name, so renaming any member changes the JSON.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<GovernanceAlertType>))]
public enum GovernanceAlertType
{
    ScoreBelowThreshold,
    LowDocCoverage,
    SecurityViolation,
    StaleDraft,
    UnpublishedChanges,
    BreakingChangeSpike,
    PublishBlocked,
    StyleGuideNonCompliant,
    SecurityCriticalFinding,
}
