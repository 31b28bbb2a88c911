/*
 * Summarizes the drift items found when one monitor check's response was validated against a spec.
 * Create counts the items per severity, derives Passed, and stores the full list as camelCase
 * JSON.
 */
using System.Text.Json;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

/// <summary>
/// Per-check schema validation result, attached to a MonitorCheck.
/// </summary>
public class SchemaValidationResult : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long MonitorCheckId { get; private set; }
    public long EndpointId { get; private set; }
    public long? SpecVersionId { get; private set; }
    public bool Passed { get; private set; }
    public int ErrorCount { get; private set; }
    public int WarningCount { get; private set; }
    public int InfoCount { get; private set; }
    public string DriftItemsJson { get; private set; } = "[]";

    private SchemaValidationResult() { }

    public static SchemaValidationResult Create(
        long organizationId,
        long monitorCheckId,
        long endpointId,
        long? specVersionId,
        IReadOnlyList<SchemaDriftItem> driftItems)
    {
        // Each count is a separate pass over the list; with one Error and two Warning items the
        // result is Passed false, ErrorCount 1, WarningCount 2, InfoCount 0.
        var errorCount = driftItems.Count(d => d.Severity == DriftSeverity.Error);
        var warningCount = driftItems.Count(d => d.Severity == DriftSeverity.Warning);
        var infoCount = driftItems.Count(d => d.Severity == DriftSeverity.Info);

        // Warnings and info items never fail the result; an empty list gives Passed true, all
        // counts zero and DriftItemsJson "[]".
        return new SchemaValidationResult
        {
            OrganizationId = organizationId,
            MonitorCheckId = monitorCheckId,
            EndpointId = endpointId,
            SpecVersionId = specVersionId,
            Passed = errorCount == 0,
            ErrorCount = errorCount,
            WarningCount = warningCount,
            InfoCount = infoCount,
            DriftItemsJson = JsonSerializer.Serialize(driftItems, JsonSerializerOptions),
        };
    }

    /// <summary>
    /// Shared by every Create call; with no enum converter set, Severity is written as its number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}

/// <summary>
/// A single drift item with path, severity, and description.
/// </summary>
public record SchemaDriftItem(string Path, DriftSeverity Severity, string ChangeType, string? ExpectedValue, string? ActualValue);
