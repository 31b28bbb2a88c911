using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Pure-domain DTO produced by scanners.
/// </summary>
public sealed record SecurityFindingDraft(
    string ScannerId,
    string OwaspCategory,
    Severity Severity,
    Confidence Confidence,
    string Title,
    string Description,
    string EndpointPath,
    string Method,
    long? EndpointId,
    string GuidanceId,
    string EvidenceJson,
    string? ReproductionCurl,
    string FingerprintDetail);
