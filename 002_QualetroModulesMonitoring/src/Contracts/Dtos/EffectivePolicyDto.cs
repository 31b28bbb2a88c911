/*
 * Describes an effective alert policy: a nullable id and name, a source string and read-only
 * rules.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record EffectivePolicyDto(
    Guid? PolicyId,
    string? PolicyName,
    string Source,
    IReadOnlyList<AlertPolicyRuleDto> Rules);
