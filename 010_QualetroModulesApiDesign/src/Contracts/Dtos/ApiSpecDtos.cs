/*
 * Records carrying API specification data, singly or as a list with a count.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// RowVersion and LatestPublishedVersion default to null when omitted.
/// </summary>
public record ApiSpecDto(
    Guid Id,
    string Name,
    string Version,
    OpenApiVersion OpenApiVersion,
    string Description,
    string BasePath,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null,
    string? LatestPublishedVersion = null);

public record ApiSpecListDto(IReadOnlyList<ApiSpecDto> Items, int TotalCount);
