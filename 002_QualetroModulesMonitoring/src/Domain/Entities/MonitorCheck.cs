/*
 * Records the outcome of one monitor run for an organization. A run is either a success with a
 * status code, per-phase timings and response samples, or a failure with an error message and
 * whatever timings were measured. Instances come only from the two factory methods, which stamp
 * ExecutedAt with the current UTC time at the moment of the call. Schema results are attached
 * afterwards, and MarkAsSchemaValidationFailure can then turn a recorded success into a failure.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

public class MonitorCheck : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long MonitorId { get; private set; }
    public DateTime ExecutedAt { get; private set; }
    public int? StatusCode { get; private set; }
    public bool IsSuccess { get; private set; }
    public string? ErrorMessage { get; private set; }

    // Timing & response metadata
    public long ResponseTimeMs { get; private set; }
    public long? DnsMs { get; private set; }
    public long? ConnectMs { get; private set; }
    public long? TlsMs { get; private set; }
    public long? FirstByteMs { get; private set; }
    public long? DownloadMs { get; private set; }
    public string? ResponseBodyHash { get; private set; }
    public string? ResponseHeadersJson { get; private set; }
    public string? ResponseBodySample { get; private set; }

    // Schema validation (optional, nullable)
    public bool? SchemaValidationPassed { get; private set; }
    public int? SchemaDriftCount { get; private set; }

    private MonitorCheck() { }

    /// <summary>
    /// The status code is non-null here. ErrorMessage and the schema fields stay null, and timings
    /// and body data are stored as given, without checks.
    /// </summary>
    public static MonitorCheck CreateSuccess(
        long organizationId,
        long monitorId,
        int statusCode,
        long responseTimeMs,
        long? dnsMs,
        long? connectMs,
        long? tlsMs,
        long? firstByteMs,
        long? downloadMs,
        string? responseBodyHash,
        string? headersJson,
        string? bodySample)
    {
        return new MonitorCheck
        {
            OrganizationId = organizationId,
            MonitorId = monitorId,
            ExecutedAt = DateTime.UtcNow,
            StatusCode = statusCode,
            IsSuccess = true,
            ResponseTimeMs = responseTimeMs,
            DnsMs = dnsMs,
            ConnectMs = connectMs,
            TlsMs = tlsMs,
            FirstByteMs = firstByteMs,
            DownloadMs = downloadMs,
            ResponseBodyHash = responseBodyHash,
            ResponseHeadersJson = headersJson,
            ResponseBodySample = bodySample
        };
    }

    /// <summary>
    /// The status code is nullable because a failure may have no HTTP response. The phase timings
    /// default to null so callers pass only those they measured, and the body hash, headers and
    /// sample stay null.
    /// </summary>
    public static MonitorCheck CreateFailure(
        long organizationId,
        long monitorId,
        int? statusCode,
        long responseTimeMs,
        string errorMessage,
        long? dnsMs = null,
        long? connectMs = null,
        long? tlsMs = null,
        long? firstByteMs = null,
        long? downloadMs = null)
    {
        return new MonitorCheck
        {
            OrganizationId = organizationId,
            MonitorId = monitorId,
            ExecutedAt = DateTime.UtcNow,
            StatusCode = statusCode,
            IsSuccess = false,
            ErrorMessage = errorMessage,
            ResponseTimeMs = responseTimeMs,
            DnsMs = dnsMs,
            ConnectMs = connectMs,
            TlsMs = tlsMs,
            FirstByteMs = firstByteMs,
            DownloadMs = downloadMs
        };
    }

    /// <summary>
    /// Only stores the two values and leaves IsSuccess and ErrorMessage as they were, so failing
    /// the check on drift takes a separate MarkAsSchemaValidationFailure call.
    /// </summary>
    public void SetSchemaValidationResult(bool passed, int driftCount)
    {
        SchemaValidationPassed = passed;
        SchemaDriftCount = driftCount;
    }

    /// <summary>
    /// Marks this check as failed due to schema validation.
    /// </summary>
    public void MarkAsSchemaValidationFailure(int errorCount)
    {
        // Overwrites any earlier message and keeps the status code and timings; for errorCount 2
        // the message reads "Schema drift detected: 2 error-severity drift(s)".
        // SchemaValidationPassed is not touched here.
        IsSuccess = false;
        ErrorMessage = $"Schema drift detected: {errorCount} error-severity drift(s)";
    }
}
