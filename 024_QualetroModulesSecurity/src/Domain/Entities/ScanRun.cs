using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Security.Domain.Entities;

/// <summary>
/// One execution of a scan profile. Queued, then Running, then Completed, Failed or Cancelled;
/// a cancel request on a running run is recorded and honoured by the executor between scanners.
/// </summary>
public class ScanRun : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public long ScanProfileId { get; private set; }
    public Guid ScanProfilePublicId { get; private set; }
    public ScanStatus Status { get; private set; }
    public ScanTrigger Trigger { get; private set; }
    public long TriggeredByUserId { get; private set; }
    public DateTimeOffset StartedAt { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }
    public int TotalChecks { get; private set; }
    public int ChecksPassed { get; private set; }
    public int ChecksFailed { get; private set; }
    public int ChecksSkipped { get; private set; }
    public int SecurityScore { get; private set; }
    public string? ErrorMessage { get; private set; }
    public int EnabledScannerCount { get; private set; }
    public int ScannersCompleted { get; private set; }
    public string? CurrentScannerId { get; private set; }
    public DateTime? CancelRequestedAt { get; private set; }

    private ScanRun() { }

    /// <summary>
    /// StartedAt is first stamped at queue time and stamped again by Start, so until the run starts
    /// it holds the time it was queued.
    /// </summary>
    public static ScanRun Queue(ScanProfile profile, ScanTrigger trigger, long userId) => new()
    {
        OrganizationId = profile.OrganizationId,
        ProjectId = profile.ProjectId,
        ScanProfileId = profile.Id,
        ScanProfilePublicId = profile.PublicId,
        Status = ScanStatus.Queued,
        Trigger = trigger,
        TriggeredByUserId = userId,
        StartedAt = DateTimeOffset.UtcNow,
        CreatedBy = userId,
    };

    public bool IsActive => Status is ScanStatus.Queued or ScanStatus.Running;

    public void Start(int enabledScannerCount)
    {
        // The current status is not checked, and StartedAt is reset to the actual start.
        Status = ScanStatus.Running;
        StartedAt = DateTimeOffset.UtcNow;
        EnabledScannerCount = enabledScannerCount;
    }

    public void ScannerStarted(string scannerId) => CurrentScannerId = scannerId;

    public void ScannerCompleted(int checks, int failed)
    {
        // Worked example: checks 10 and failed 3 add 10 to TotalChecks, 3 to ChecksFailed and 7 to
        // ChecksPassed.
        ScannersCompleted++;
        TotalChecks += checks;
        ChecksFailed += failed;
        ChecksPassed += checks - failed;
        CurrentScannerId = null;
    }

    public void Skip(int skipped) => ChecksSkipped += skipped;

    /// <summary>A queued run is cancelled at once; a running one when the executor next looks.</summary>
    public void RequestCancel()
    {
        // Stamped whatever the status, including on a run that has already finished.
        CancelRequestedAt = DateTime.UtcNow;
        if (Status == ScanStatus.Queued)
            Finish(ScanStatus.Cancelled, SecurityScore, null);
    }

    public void Finish(ScanStatus status, int score, string? errorMessage)
    {
        // Any status is accepted without a check. The current scanner is cleared and CompletedAt
        // is stamped.
        Status = status;
        SecurityScore = score;
        ErrorMessage = errorMessage;
        CurrentScannerId = null;
        CompletedAt = DateTimeOffset.UtcNow;
    }
}
