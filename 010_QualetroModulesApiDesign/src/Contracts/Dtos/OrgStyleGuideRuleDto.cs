/*
 * Immutable record for one style guide rule, pairing default with effective severity and naming
 * convention; trailing custom and convention fields are optional, defaulting to false or null.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record OrgStyleGuideRuleDto(
    string RuleId,
    string Name,
    string Description,
    string Category,
    string DefaultSeverity,
    string EffectiveSeverity,
    bool IsOverridden,
    string Target,
    IReadOnlyList<string> ApplicableVersions,
    bool IsCustom = false,
    IReadOnlyList<string>? SupportedConventions = null,
    string? DefaultNamingConvention = null,
    string? EffectiveNamingConvention = null,
    bool IsConventionOverridden = false
);
