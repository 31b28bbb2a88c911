using System.Collections.Generic;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// A style guide rule dto that also carries the hierarchical override state per level (project, org).
/// </summary>
public record ProjectStyleGuideRuleDto(
    string RuleId,
    string Name,
    string Description,
    string Category,
    string DefaultSeverity,
    string EffectiveSeverity,
    string? ProjectOverride,
    string? OrgOverride,
    bool IsInherited,
    string Target,
    IReadOnlyList<string> ApplicableVersions,
    bool IsCustom = false,
    IReadOnlyList<string>? SupportedConventions = null,
    string? DefaultNamingConvention = null,
    string? EffectiveNamingConvention = null,
    string? ProjectNamingConvention = null,
    string? OrgNamingConvention = null);
