using Qualetro.Modules.ServiceCatalog.Domain.Enums;

namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>
/// Represents a single finding produced by the health analysis.
/// </summary>
public record ArchitectureFindingDto(
    Guid Id,
    string FindingType,
    string Severity,
    string Title,
    string Description,
    string DetailsJson,
    Guid? SpecPublicId,
    DateTimeOffset DetectedAt,
    DateTimeOffset? ResolvedAt);
