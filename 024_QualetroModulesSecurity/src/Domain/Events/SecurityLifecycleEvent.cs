using System;
using System.Collections.Generic;
using System.Linq;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Security.Domain.Events;

/// <summary>
/// Nested payload record for security lifecycle events.
/// </summary>
public record SecurityFindingSummary(
    Guid FindingPublicId,
    Severity Severity,
    string? ScannerId,
    string Title,
    string? Method,
    string? Path);

/// <summary>
/// Integration event for security scan and finding lifecycle events:
/// <c>security.scan_completed</c>, <c>security.finding_new</c> and <c>security.finding_reopened</c>.
/// </summary>
public record SecurityLifecycleEvent : LifecycleEvent
{
    /// <summary>
    /// The type string is taken as given with no check. The factories pass one of the three names
    /// listed in the summary, and subscribers route on that string.
    /// </summary>
    public SecurityLifecycleEvent(string lifecycleEventType)
    {
        LifecycleEventType = lifecycleEventType;
    }

    /// <summary>
    /// Get-only and set only by the constructor, so a with-expression copy keeps the same event
    /// type.
    /// </summary>
    public override string LifecycleEventType { get; }

    // --- Scan run metadata ---

    public required Guid ScanProfilePublicId { get; init; }
    /// <summary>
    /// Required, so object initializers outside the factories must set the profile and run
    /// identifiers too; the finding factories reuse the run's public id here.
    /// </summary>
    public required string ScanProfileName { get; init; }
    /// <summary>
    /// For scan_completed this equals RelatedEntityId; for finding events RelatedEntityId is the
    /// finding id instead.
    /// </summary>
    public required Guid ScanRunPublicId { get; init; }

    /// <summary>Status of the scan run.</summary>
    public required ScanStatus ScanRunStatus { get; init; }

    /// <summary>Human-readable project name.</summary>
    public string? ProjectName { get; init; }

    // --- Counts and top findings ---

    /// <summary>Total number of findings produced by the scan.</summary>
    public int TotalFindings { get; init; }

    /// <summary>Count of <see cref="Severity.Critical"/> findings.</summary>
    public int CriticalCount { get; init; }

    /// <summary>Count of <see cref="Severity.High"/> findings.</summary>
    public int HighCount { get; init; }

    /// <summary>Count of <see cref="Severity.Medium"/> findings.</summary>
    public int MediumCount { get; init; }

    /// <summary>Count of <see cref="Severity.Low"/> findings.</summary>
    public int LowCount { get; init; }

    /// <summary>Maximum number of top findings included in the event.</summary>
    public const int MaxTopFindings = 10;

    /// <summary>
    /// Top findings (up to <see cref="MaxTopFindings"/>).
    /// </summary>
    public IReadOnlyList<SecurityFindingSummary> TopFindings { get; init; } = [];

    /// <summary>Number of top findings passed in before truncation to <see cref="MaxTopFindings"/>.</summary>
    public int? NotableFindingCount { get; init; }

    // --- Finding metadata (for finding_new and finding_reopened events) ---

    /// <summary>Public ID of the finding that triggered this event.</summary>
    public Guid? FindingPublicId { get; init; }

    /// <summary>Severity of the finding.</summary>
    public Severity? FindingSeverity { get; init; }

    /// <summary>Title of the finding.</summary>
    public string? FindingTitle { get; init; }

    /// <summary>Path or endpoint associated with the finding (if applicable).</summary>
    public string? FindingPath { get; init; }

    // --- Recipient filtering ---

    /// <summary>
    /// Whether Critical-severity notifications are enabled on the profile.
    /// </summary>
    public bool NotifyOnCritical { get; init; }

    /// <summary>
    /// Whether High-severity notifications are enabled on the profile.
    /// </summary>
    public bool NotifyOnHigh { get; init; }

    // --- Factory methods ---

    /// <summary>
    /// Factory method to create a scan completed or failed event.
    /// </summary>
    public static SecurityLifecycleEvent ScanCompleted(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid scanProfilePublicId,
        string scanProfileName,
        Guid scanRunPublicId,
        ScanStatus status,
        int totalFindings,
        int criticalCount,
        int highCount,
        int mediumCount,
        int lowCount,
        IReadOnlyList<SecurityFindingSummary> topFindings,
        bool notifyOnCritical,
        bool notifyOnHigh,
        string? projectName = null)
    {
        // ScanCompleted is the only factory that fills the counts and TopFindings; the finding
        // factories leave counts at zero, TopFindings empty and NotableFindingCount null.
        // RelatedEntityId points at the scan run here, while the finding factories point it at the
        // finding.
        return new SecurityLifecycleEvent("security.scan_completed")
        {
            ProjectName = projectName,
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = scanRunPublicId,
            RelatedEntityType = "SecurityScanRun",
            ScanProfilePublicId = scanProfilePublicId,
            ScanProfileName = scanProfileName,
            ScanRunPublicId = scanRunPublicId,
            ScanRunStatus = status,
            TotalFindings = totalFindings,
            CriticalCount = criticalCount,
            HighCount = highCount,
            MediumCount = mediumCount,
            LowCount = lowCount,
            TopFindings = topFindings.Count <= MaxTopFindings
                ? topFindings
                : topFindings.Take(MaxTopFindings).ToList(),
            NotableFindingCount = topFindings.Count,
            NotifyOnCritical = notifyOnCritical,
            NotifyOnHigh = notifyOnHigh
        };
    }

    /// <summary>
    /// Factory method to create a new finding event.
    /// </summary>
    public static SecurityLifecycleEvent FindingNew(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid scanProfilePublicId,
        string scanProfileName,
        Guid scanRunPublicId,
        Guid findingPublicId,
        Severity severity,
        string title,
        string? path,
        bool notifyOnCritical,
        bool notifyOnHigh,
        string? projectName = null)
    {
        // ScanRunStatus is fixed to Running because a new finding is reported while its scan is
        // still in progress; the caller's status is not taken. Counts and TopFindings stay at
        // their defaults and only the Finding* properties describe the event.
        return new SecurityLifecycleEvent("security.finding_new")
        {
            ProjectName = projectName,
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = findingPublicId,
            RelatedEntityType = "SecurityFinding",
            ScanProfilePublicId = scanProfilePublicId,
            ScanProfileName = scanProfileName,
            ScanRunPublicId = scanRunPublicId,
            ScanRunStatus = ScanStatus.Running,
            FindingPublicId = findingPublicId,
            FindingSeverity = severity,
            FindingTitle = title,
            FindingPath = path,
            NotifyOnCritical = notifyOnCritical,
            NotifyOnHigh = notifyOnHigh
        };
    }

    /// <summary>
    /// Factory method to create a finding reopened event.
    /// </summary>
    public static SecurityLifecycleEvent FindingReopened(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid scanProfilePublicId,
        string scanProfileName,
        Guid scanRunPublicId,
        Guid findingPublicId,
        Severity severity,
        string title,
        string? path,
        bool notifyOnCritical,
        bool notifyOnHigh,
        string? projectName = null)
    {
        // Same shape as FindingNew; only the event type string differs. Consumers telling the two
        // apart must read LifecycleEventType, since every other property is filled the same way.
        return new SecurityLifecycleEvent("security.finding_reopened")
        {
            ProjectName = projectName,
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = findingPublicId,
            RelatedEntityType = "SecurityFinding",
            ScanProfilePublicId = scanProfilePublicId,
            ScanProfileName = scanProfileName,
            ScanRunPublicId = scanRunPublicId,
            ScanRunStatus = ScanStatus.Running,
            FindingPublicId = findingPublicId,
            FindingSeverity = severity,
            FindingTitle = title,
            FindingPath = path,
            NotifyOnCritical = notifyOnCritical,
            NotifyOnHigh = notifyOnHigh
        };
    }
}
