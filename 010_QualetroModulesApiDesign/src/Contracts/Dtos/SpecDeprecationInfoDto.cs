namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Cross-module read model surfacing the active deprecation for an op or
/// schema on a given spec, so a deprecated operation can surface sunset
/// information to consumer modules.
/// </summary>
public record SpecDeprecationInfoDto(
    /// <summary>Stable discriminator: <c>"op"</c> or <c>"schema"</c>.</summary>
    string EntityType,

    /// <summary>Public ID of the deprecated op or schema.</summary>
    Guid EntityPublicId,

    /// <summary>HTTP method (uppercase, e.g. <c>"GET"</c>) — ops only; empty for schemas.</summary>
    string Method,

    /// <summary>Operation path. Empty for schemas.</summary>
    string Path,

    /// <summary>Lifecycle phase serialised as the enum's name.</summary>
    string Phase,

    /// <summary>Sunset timestamp.</summary>
    DateTimeOffset SunsetAt,

    /// <summary>Free-text migration guide (may be empty string when no guide is supplied).</summary>
    string MigrationGuide,

    /// <summary>Successor HTTP method — empty for schemas / removed ops.</summary>
    string SuccessorMethod,

    /// <summary>Successor path — empty for schemas / removed ops.</summary>
    string SuccessorPath,

    /// <summary>Spec slug of the successor; empty when the successor is in the same deprecated spec.</summary>
    string SuccessorSpecName,

    /// <summary>True when the successor lives in the same spec as the deprecated artefact.</summary>
    bool SuccessorInSameSpec);
