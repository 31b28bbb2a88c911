using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Security.Domain.Entities;

/// <summary>
/// A project's saved scan set-up: the environment and specification scanned, the scanners, the
/// personas and the rate limits. The maps and lists are stored as JSON.
/// </summary>
public class ScanProfile : AuditableEntity, ITenantEntity, ISoftDeletable
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public Guid EnvironmentPublicId { get; private set; }
    public Guid ApiSpecificationPublicId { get; private set; }
    /// <summary>
    /// Empty JSON defaults (an object, an object and an array) keep these columns non-null before
    /// the first Update.
    /// </summary>
    public string ScannerSelectionJson { get; private set; } = "{}";
    public string PersonaAssignmentsJson { get; private set; } = "{}";
    public string ExcludedEndpointPublicIdsJson { get; private set; } = "[]";
    public int MaxConcurrentRequests { get; private set; }
    public int RequestDelayMs { get; private set; }
    public int RequestTimeBudgetSeconds { get; private set; }
    public bool NotifyOnCritical { get; private set; } = true;
    public bool NotifyOnHigh { get; private set; }
    public bool IsEnabled { get; private set; } = true;
    public string? ScheduleCron { get; private set; }
    public bool EnableRateLimitProbe { get; private set; }
    public int MaxProbePayloadBytes { get; private set; }
    public FuzzingIntensity FuzzingIntensity { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }

    private ScanProfile() { }

    /// <summary>
    /// Only the owner ids and the creator are set. Name is empty, both public ids are Guid.Empty
    /// and the limits are zero until Update runs.
    /// </summary>
    public static ScanProfile Create(long organizationId, long projectId, long creatorUserId)
    {
        var profile = new ScanProfile { OrganizationId = organizationId, ProjectId = projectId };
        profile.SetCreated(creatorUserId);
        return profile;
    }

    /// <summary>
    /// Every scan setting is replaced in one call and nothing is merged. JSON strings and limits
    /// are stored as given.
    /// </summary>
    public void Update(
        string name, string? description, Guid environmentPublicId, Guid apiSpecificationPublicId,
        string scannerSelectionJson, string personaAssignmentsJson, string excludedEndpointPublicIdsJson,
        int maxConcurrentRequests, int requestDelayMs, int requestTimeBudgetSeconds,
        bool enableRateLimitProbe, int maxProbePayloadBytes, FuzzingIntensity fuzzingIntensity)
    {
        Name = name;
        Description = description;
        EnvironmentPublicId = environmentPublicId;
        ApiSpecificationPublicId = apiSpecificationPublicId;
        ScannerSelectionJson = scannerSelectionJson;
        PersonaAssignmentsJson = personaAssignmentsJson;
        ExcludedEndpointPublicIdsJson = excludedEndpointPublicIdsJson;
        MaxConcurrentRequests = maxConcurrentRequests;
        RequestDelayMs = requestDelayMs;
        RequestTimeBudgetSeconds = requestTimeBudgetSeconds;
        EnableRateLimitProbe = enableRateLimitProbe;
        MaxProbePayloadBytes = maxProbePayloadBytes;
        FuzzingIntensity = fuzzingIntensity;
    }

    /// <summary>
    /// These fields are kept out of Update, so saving the scan settings leaves notifications, the
    /// enabled flag and the schedule as they were. A null cron clears the schedule.
    /// </summary>
    public void UpdateNotifications(bool notifyOnCritical, bool notifyOnHigh, bool isEnabled, string? scheduleCron)
    {
        NotifyOnCritical = notifyOnCritical;
        NotifyOnHigh = notifyOnHigh;
        IsEnabled = isEnabled;
        ScheduleCron = scheduleCron;
    }

    /// <summary>
    /// Soft delete. With no DeletedBy field, the deleting user is recorded only through
    /// SetModified.
    /// </summary>
    public void Delete(long userId)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        SetModified(userId);
    }
}
