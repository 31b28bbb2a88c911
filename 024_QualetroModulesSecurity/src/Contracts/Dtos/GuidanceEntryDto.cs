using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Modules.Security.Contracts.Dtos;

/// <summary>
/// A single remediation guidance entry, serialised to/from the guidance JSON schema.
/// The guidance set is versioned — this type is stable and will not have required
/// fields removed without a schema bump.
/// </summary>
public sealed record GuidanceEntryDto(
    /// <summary>Stable unique ID, e.g. "REDIRECT-001". Convention: {RULE-ID padded to 3}.</summary>
    string Id,

    /// <summary>OWASP Top 10 category code, e.g. "A10:2025".</summary>
    string OwaspCategory,

    /// <summary>Short human-readable label shown in the UI finding header.</summary>
    string Title,

    /// <summary>Expected severity for this class of finding.</summary>
    Severity Severity,

    /// <summary>Multi-sentence explanation of the risk.</summary>
    string Description,

    /// <summary>Actionable remediation guidance.</summary>
    string Remediation,

    /// <summary>Code examples keyed by language, e.g. { "csharp": "...", "aspnetcore": "..." }.</summary>
    IReadOnlyDictionary<string, string> CodeExamples,

    /// <summary>External reference URLs (OWASP, RFC, framework docs).</summary>
    IReadOnlyList<string> References
);
