using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Security.Domain.Entities;

/// <summary>
/// A persisted security finding of a project: the stored form of a scanner's
/// <see cref="Scanning.SecurityFindingDraft"/>, read back as SecurityFindingDto / SecurityFindingDetailDto.
/// Its lifecycle is <see cref="FindingStatus"/>.
/// </summary>
public class SecurityFinding : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }

    /// <summary>The scan run that last saw the finding.</summary>
    public long ScanRunId { get; private set; }

    /// <summary>The scan run that first reported the finding.</summary>
    public long FirstSeenScanRunId { get; private set; }

    public string ScannerId { get; private set; } = string.Empty;
    public string? OwaspCategory { get; private set; }
    public Severity Severity { get; private set; }
    public Confidence Confidence { get; private set; }
    public FindingStatus Status { get; private set; }
    public string Title { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public string? Path { get; private set; }
    public string? Method { get; private set; }
    public long? EndpointId { get; private set; }
    public string? GuidanceId { get; private set; }

    /// <summary>Raw evidence JSON; its shape varies by scanner.</summary>
    public string EvidenceJson { get; private set; } = "{}";

    public string? ReproductionCurl { get; private set; }
    public long? AssignedToUserId { get; private set; }
    public string? ResolutionNotes { get; private set; }
    public DateTimeOffset? ResolvedAt { get; private set; }
    public long? ResolvedByUserId { get; private set; }
}
