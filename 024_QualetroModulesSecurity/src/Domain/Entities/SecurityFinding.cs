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

    /// <summary>Scanner, method, path and the scanner's detail: one finding however often it is seen.</summary>
    public string Fingerprint { get; private set; } = string.Empty;

    private SecurityFinding() { }

    public static SecurityFinding FromDraft(long organizationId, long projectId, long scanRunId, Scanning.SecurityFindingDraft draft) => new()
    {
        OrganizationId = organizationId,
        ProjectId = projectId,
        ScanRunId = scanRunId,
        FirstSeenScanRunId = scanRunId,
        ScannerId = draft.ScannerId,
        OwaspCategory = draft.OwaspCategory,
        Severity = draft.Severity,
        Confidence = draft.Confidence,
        Status = FindingStatus.Open,
        Title = draft.Title,
        Description = draft.Description,
        Path = draft.EndpointPath,
        Method = draft.Method,
        EndpointId = draft.EndpointId,
        GuidanceId = draft.GuidanceId,
        EvidenceJson = draft.EvidenceJson,
        ReproductionCurl = draft.ReproductionCurl,
        Fingerprint = FingerprintOf(draft),
    };

    public static string FingerprintOf(Scanning.SecurityFindingDraft draft) =>
        $"{draft.ScannerId}|{draft.Method}|{draft.EndpointPath}|{draft.FingerprintDetail}";

    /// <summary>Seen again by a later run: the evidence and the last run are refreshed.</summary>
    public void SeenAgain(long scanRunId, Scanning.SecurityFindingDraft draft)
    {
        ScanRunId = scanRunId;
        EvidenceJson = draft.EvidenceJson;
        ReproductionCurl = draft.ReproductionCurl;
    }

    /// <summary>
    /// Open and InProgress move to any other status; the closed ones (Fixed, FalsePositive,
    /// AcceptedRisk, Duplicate) only back to Open. Returns the reason when the move is refused.
    /// </summary>
    public string? CheckTransition(FindingStatus newStatus)
    {
        if (newStatus == Status)
            return $"Finding is already {Status}.";
        if (IsClosed(Status) && newStatus != FindingStatus.Open)
            return $"A {Status} finding can only be reopened.";
        return null;
    }

    public static bool IsClosed(FindingStatus status) =>
        status is not (FindingStatus.Open or FindingStatus.InProgress);

    public void ChangeStatus(FindingStatus newStatus, long? assignedToUserId, string? notes, long actorUserId)
    {
        Status = newStatus;
        if (assignedToUserId is not null)
            AssignedToUserId = assignedToUserId;
        if (notes is not null)
            ResolutionNotes = notes;
        ResolvedAt = IsClosed(newStatus) ? DateTimeOffset.UtcNow : null;
        ResolvedByUserId = IsClosed(newStatus) ? actorUserId : null;
        SetModified(actorUserId);
    }
}
