/*
 * Defines the read-only records for a paged service catalog listing: one entry per spec, carrying
 * its project, owner, teams, score and dependency counts, wrapped in a page with a separate total.
 */
using Qualetro.Modules.ServiceCatalog.Domain.Enums;

namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

public record ServiceCatalogItemDto(
    Guid SpecPublicId,
    string SpecName,
    Guid ProjectPublicId,
    string ProjectName,
    string ProjectSlug,
    string? OwnerName,
    string? OwnerEmail,
    string? OwnerAvatarUrl,
    IReadOnlyList<string> TeamNames,
    int? OverallScore,
    MaturityLevel? MaturityLevel,
    int DependenciesInCount,
    int DependenciesOutCount,
    int EndpointCount,
    DateTime? LastModifiedAt);

/// <summary>
/// TotalCount is kept apart from Items, so one page can list fewer entries than the full total.
/// </summary>
public record ServiceCatalogListResponse(
    IReadOnlyList<ServiceCatalogItemDto> Items,
    int TotalCount,
    int Page,
    int PageSize);
