/*
 * Immutable records for project-wide schema and endpoint listings, where each list result pairs
 * its rows with a total count, a truncation flag, the row cap and duplicate groups.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// VersionId, VersionNumber and DuplicateGroupId are nullable, so a row may carry no version or no
/// group.
/// </summary>
public record ProjectSchemaOverviewRowDto(
    Guid Id,
    Guid SpecId,
    string SpecName,
    Guid? VersionId,
    string? VersionNumber,
    string Name,
    string? Description,
    string RefPath,
    SchemaKind Kind,
    int PropertyCount,
    int? DuplicateGroupId);

public record ProjectEndpointsOverviewDto(
    IReadOnlyList<ProjectEndpointOverviewRowDto> Items,
    int TotalCount,
    bool Truncated,
    int MaxRows,
    IReadOnlyList<DuplicateGroupDto> DuplicateGroups);

public record ProjectSchemasOverviewDto(
    IReadOnlyList<ProjectSchemaOverviewRowDto> Items,
    int TotalCount,
    bool Truncated,
    int MaxRows,
    IReadOnlyList<DuplicateGroupDto> DuplicateGroups);
