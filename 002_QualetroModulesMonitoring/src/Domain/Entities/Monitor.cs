/*
 * Holds the configuration and current health of an HTTP check: target, method, headers and body,
 * interval, timeout, expected status, region, linked environment, endpoint and spec ids, and the
 * schema validation mode. Create and Update apply the same validation and normalization, so a
 * monitor cannot reach an invalid interval, timeout or threshold through either path.
 * RecordCheckResult folds each check outcome into LastCheckAt, ConsecutiveFailures and
 * CurrentStatus. The remaining methods toggle flags, store a background job id, or soft-delete.
 */
using Qualetro.Shared.Abstractions;
using Qualetro.Modules.Monitoring.Domain.Enums;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

public class Monitor : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long ProjectId { get; private set; }
    public long OrganizationId { get; private set; }
    public string Name { get; private set; } = default!;
    public string TargetUrl { get; private set; } = default!;
    public string HttpMethod { get; private set; } = default!;
    public string? Headers { get; private set; }
    public string? RequestBody { get; private set; }
    /// <summary>
    /// Kept between 30 and 86400 seconds inclusive, that is, from 30 seconds to one day.
    /// </summary>
    public int IntervalSeconds { get; private set; }
    /// <summary>
    /// Kept between 1 and 120 seconds inclusive.
    /// </summary>
    public int TimeoutSeconds { get; private set; }
    public bool IsEnabled { get; private set; }
    public long? EnvironmentId { get; private set; }
    public long? EndpointId { get; private set; }
    public long? SpecVersionId { get; private set; }
    public SchemaValidationMode SchemaValidationMode { get; private set; } = SchemaValidationMode.Warn;
    public int ExpectedStatusCode { get; private set; }
    public string Region { get; private set; } = default!;
    public bool UseCustomAlerts { get; private set; }
    /// <summary>
    /// Stores whatever SetHangfireJobId received, including null. Nothing in this class reads it.
    /// </summary>
    public string? HangfireJobId { get; private set; }
    public DateTime? LastCheckAt { get; private set; }
    /// <summary>
    /// Counts failed checks in a row. A success or a waiting-for-deployment result resets it to 0.
    /// </summary>
    public int ConsecutiveFailures { get; private set; }
    /// <summary>
    /// Validated to the range 1–100 in Create and Update. Nothing in this class reads it.
    /// </summary>
    public int IncidentThreshold { get; private set; } = 3;
    public MonitorStatus CurrentStatus { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private Monitor() { }

    /// <summary>
    /// The defaults are GET, a 300-second interval, a 30-second timeout, expected status 200, the
    /// "default" region, Warn mode and a threshold of 3. A new monitor starts enabled unless
    /// isEnabled is false.
    /// </summary>
    public static Monitor Create(
        long projectId,
        long organizationId,
        string name,
        string targetUrl,
        string httpMethod = "GET",
        string? headers = null,
        string? requestBody = null,
        int intervalSeconds = 300,
        int timeoutSeconds = 30,
        bool isEnabled = true,
        long? environmentId = null,
        long? endpointId = null,
        long? specVersionId = null,
        int expectedStatusCode = 200,
        string region = "default",
        SchemaValidationMode schemaValidationMode = SchemaValidationMode.Warn,
        int incidentThreshold = 3)
    {
        // Each check throws before any field is assigned, so a failed call creates nothing. The
        // checks run in parameter order.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Monitor name is required.", nameof(name));
        if (string.IsNullOrWhiteSpace(targetUrl))
            throw new ArgumentException("Target URL is required.", nameof(targetUrl));
        if (string.IsNullOrWhiteSpace(httpMethod))
            throw new ArgumentException("HTTP method is required.", nameof(httpMethod));
        // For example, 29 and 86401 throw, while 30 and 86400 pass.
        if (intervalSeconds < 30 || intervalSeconds > 86400)
            throw new ArgumentOutOfRangeException(nameof(intervalSeconds), "Interval must be between 30 and 86400 seconds.");
        if (timeoutSeconds < 1 || timeoutSeconds > 120)
            throw new ArgumentOutOfRangeException(nameof(timeoutSeconds), "Timeout must be between 1 and 120 seconds.");
        if (incidentThreshold < 1 || incidentThreshold > 100)
            throw new ArgumentOutOfRangeException(nameof(incidentThreshold), "Incident threshold must be between 1 and 100.");

        return new Monitor
        {
            ProjectId = projectId,
            OrganizationId = organizationId,
            Name = name.Trim(),
            TargetUrl = targetUrl.Trim(),
            HttpMethod = httpMethod.Trim().ToUpperInvariant(),
            Headers = headers,
            RequestBody = requestBody,
            IntervalSeconds = intervalSeconds,
            TimeoutSeconds = timeoutSeconds,
            IsEnabled = isEnabled,
            EnvironmentId = environmentId,
            EndpointId = endpointId,
            SpecVersionId = specVersionId,
            ExpectedStatusCode = expectedStatusCode,
            Region = string.IsNullOrWhiteSpace(region) ? "default" : region.Trim(),
            SchemaValidationMode = schemaValidationMode,
            IncidentThreshold = incidentThreshold
        };
    }

    /// <summary>
    /// Does not touch IsEnabled, UseCustomAlerts, HangfireJobId or the health fields. Because the
    /// last two parameters have defaults, omitting them resets the schema mode to Warn and the
    /// threshold to 3.
    /// </summary>
    public void Update(
        string name,
        string targetUrl,
        string httpMethod,
        string? headers,
        string? requestBody,
        int intervalSeconds,
        int timeoutSeconds,
        long? environmentId,
        long? endpointId,
        long? specVersionId,
        int expectedStatusCode,
        string region,
        SchemaValidationMode schemaValidationMode = SchemaValidationMode.Warn,
        int incidentThreshold = 3)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Monitor name is required.", nameof(name));
        if (string.IsNullOrWhiteSpace(targetUrl))
            throw new ArgumentException("Target URL is required.", nameof(targetUrl));
        if (string.IsNullOrWhiteSpace(httpMethod))
            throw new ArgumentException("HTTP method is required.", nameof(httpMethod));
        if (intervalSeconds < 30 || intervalSeconds > 86400)
            throw new ArgumentOutOfRangeException(nameof(intervalSeconds), "Interval must be between 30 and 86400 seconds.");
        if (timeoutSeconds < 1 || timeoutSeconds > 120)
            throw new ArgumentOutOfRangeException(nameof(timeoutSeconds), "Timeout must be between 1 and 120 seconds.");
        if (incidentThreshold < 1 || incidentThreshold > 100)
            throw new ArgumentOutOfRangeException(nameof(incidentThreshold), "Incident threshold must be between 1 and 100.");

        Name = name.Trim();
        TargetUrl = targetUrl.Trim();
        HttpMethod = httpMethod.Trim().ToUpperInvariant();
        // Headers and body are stored verbatim, without trimming, and passing null clears them.
        Headers = headers;
        RequestBody = requestBody;
        IntervalSeconds = intervalSeconds;
        TimeoutSeconds = timeoutSeconds;
        EnvironmentId = environmentId;
        EndpointId = endpointId;
        SpecVersionId = specVersionId;
        ExpectedStatusCode = expectedStatusCode;
        Region = string.IsNullOrWhiteSpace(region) ? "default" : region.Trim();
        SchemaValidationMode = schemaValidationMode;
        IncidentThreshold = incidentThreshold;
    }

    public void SetSchemaValidationMode(SchemaValidationMode mode)
    {
        SchemaValidationMode = mode;
    }

    public void Enable()
    {
        IsEnabled = true;
    }

    public void Disable()
    {
        IsEnabled = false;
    }

    public void SetHangfireJobId(string? jobId)
    {
        HangfireJobId = jobId;
    }

    /// <summary>
    /// Success takes precedence over waitingForDeployment, so the waiting flag matters only when a
    /// check fails.
    /// </summary>
    public void RecordCheckResult(bool isSuccess, DateTime executedAt, bool waitingForDeployment = false)
    {
        // Set from the caller's executedAt rather than the clock, whatever the outcome.
        LastCheckAt = executedAt;

        if (isSuccess)
        {
            ConsecutiveFailures = 0;
            CurrentStatus = MonitorStatus.Up;
        }
        else if (waitingForDeployment)
        {
            // Resetting here keeps failures that happen during a deployment from counting toward
            // the Down status.
            ConsecutiveFailures = 0;
            CurrentStatus = MonitorStatus.WaitingForDeployment;
        }
        else
        {
            // For example, starting from 0, the first and second failures give Degraded, the third
            // gives Down, and a later success resets the count to 0 and the status to Up.
            ConsecutiveFailures++;
            CurrentStatus = ConsecutiveFailures >= 3
                ? MonitorStatus.Down
                : MonitorStatus.Degraded;
        }
    }

    public void EnableCustomAlerts()
    {
        UseCustomAlerts = true;
    }

    public void DisableCustomAlerts()
    {
        UseCustomAlerts = false;
    }

    /// <summary>
    /// Only marks the monitor deleted. It does not disable the monitor or clear the job id.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
