using System.Text.Json;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Domain.Guidance;

namespace Qualetro.Modules.Security.Infrastructure.Services;

/// <summary>Entity to DTO mappings of the module.</summary>
public static class SecurityMappings
{
    /// <summary>
    /// Each JSON column must hold valid JSON, because a malformed value throws JsonException, while
    /// the literal null gives an empty collection. The persona map is rebuilt because a dictionary
    /// of List&lt;string&gt; does not convert to one of IReadOnlyList&lt;string&gt;.
    /// </summary>
    public static ScanProfileDto ToDto(this ScanProfile p) => new(
        p.PublicId, p.Name, p.Description, p.EnvironmentPublicId, p.ApiSpecificationPublicId,
        JsonSerializer.Deserialize<Dictionary<string, bool>>(p.ScannerSelectionJson) ?? [],
        (JsonSerializer.Deserialize<Dictionary<string, List<string>>>(p.PersonaAssignmentsJson) ?? [])
            .ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value),
        JsonSerializer.Deserialize<List<Guid>>(p.ExcludedEndpointPublicIdsJson) ?? [],
        p.MaxConcurrentRequests, p.RequestDelayMs, p.RequestTimeBudgetSeconds, p.NotifyOnCritical,
        p.NotifyOnHigh, p.IsEnabled, p.ScheduleCron, p.EnableRateLimitProbe, p.MaxProbePayloadBytes,
        p.FuzzingIntensity, p.CreatedAt, p.ModifiedAt);

    /// <summary>
    /// The open-findings count comes from the caller and is not read from the run.
    /// </summary>
    public static ScanRunDto ToDto(this ScanRun r, int openFindingsCount) => new(
        r.PublicId, r.ScanProfilePublicId, r.Status, r.Trigger, r.StartedAt, r.CompletedAt, r.TotalChecks,
        r.ChecksPassed, r.ChecksFailed, r.ChecksSkipped, r.SecurityScore, r.ErrorMessage, openFindingsCount,
        r.EnabledScannerCount, r.ScannersCompleted, r.CurrentScannerId, r.CancelRequestedAt);

    public static SecurityPersonaDto ToDto(this SecurityPersona p, string? maskedAuthConfigJson) => new(
        p.PublicId, p.Name, p.Description, maskedAuthConfigJson, p.CreatedAt, p.ModifiedAt);

    public static GuidanceEntryDto ToDto(this GuidanceEntry e) => new(
        e.Id, e.OwaspCategory, e.Title, e.Severity, e.Description, e.Remediation, e.CodeExamples, e.References);
}
