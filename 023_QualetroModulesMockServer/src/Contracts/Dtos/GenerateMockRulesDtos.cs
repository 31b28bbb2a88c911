namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Request to auto-generate mock rules from an API specification.
/// </summary>
/// <param name="VersionId">Optional specific version to use. If null, uses active version.</param>
/// <param name="SkipExisting">If true, skip endpoints that already have rules. Default is true.</param>
public record GenerateMockRulesRequest(
    Guid SpecId,
    Guid? VersionId,
    bool? SkipExisting
);

/// <summary>
/// Result of auto-generating mock rules.
/// </summary>
public record GenerateMockRulesResultDto(
    int TotalEndpoints,
    int RulesCreated,
    int RulesSkipped,
    IReadOnlyList<GeneratedRuleSummaryDto> CreatedRules
);

/// <summary>
/// Summary of a generated rule.
/// </summary>
public record GeneratedRuleSummaryDto(
    Guid Id,
    string Name,
    string Path,
    string Method,
    int ResponseStatusCode
);

/// <summary>
/// Result of bulk-regenerating mock rules from API Specification.
/// </summary>
/// <param name="TotalRegenerable">Total mock rules with valid spec references that were checked.</param>
/// <param name="RulesRegenerated">Number of rules whose body or headers were updated.</param>
/// <param name="RulesSkipped">Number of rules skipped because body/headers were already in sync.</param>
public record BulkRegenerateMockRulesResultDto(
    int TotalRegenerable,
    int RulesRegenerated,
    int RulesSkipped
);
