using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;

/// <summary>One architecture health analysis of an organization's dependency graph.</summary>
public class HealthAnalysis : Entity
{
    public long OrganizationId { get; set; }
    public long? RunByUserId { get; set; }
    public int ArchitectureHealthScore { get; set; }
    public DateTimeOffset RunAt { get; set; }
    public int DeadServiceCount { get; set; }
    public int CircularDepCount { get; set; }
    public int HotspotCount { get; set; }
    public List<ArchitectureFinding> Findings { get; set; } = [];
}

/// <summary>
/// A finding of a health analysis; it stays open until a later analysis no longer sees it
/// (ResolvedAt).
/// </summary>
public class ArchitectureFinding : Entity
{
    public long HealthAnalysisId { get; set; }
    public long OrganizationId { get; set; }
    public ArchitectureFindingType FindingType { get; set; }
    public ArchitectureFindingSeverity Severity { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string DetailsJson { get; set; } = "{}";
    public long? SpecId { get; set; }
    public Guid? SpecPublicId { get; set; }
    public long? ProjectId { get; set; }
    public DateTimeOffset DetectedAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
}
