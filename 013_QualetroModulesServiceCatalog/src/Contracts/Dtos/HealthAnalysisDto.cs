using Qualetro.Modules.ServiceCatalog.Domain.Enums;

namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>Summary health analysis result for a project.</summary>
public record HealthAnalysisDto(
    int ArchitectureHealthScore,
    IReadOnlyList<ArchitectureFindingDto> Findings,
    DateTimeOffset? LastRunAt,
    int DeadServiceCount,
    int CircularDepCount,
    int HotspotCount);
