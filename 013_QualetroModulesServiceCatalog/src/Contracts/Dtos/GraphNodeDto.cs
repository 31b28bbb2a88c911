/*
 * Immutable record describing one dependency graph node, with team IDs and endpoint count.
 */
namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>
/// ProjectPublicId and ProjectName default to null, so callers may omit them.
/// </summary>
public record GraphNodeDto(
    Guid Id,
    GraphNodeType Type,
    string? Name,
    string? Slug,
    string? Description,
    string? LogoUrl,
    string? BaseUrl,
    IReadOnlyList<Guid> TeamPublicIds,
    int EndpointCount,
    DateTime? LastChangeAt,
    Guid? ProjectPublicId = null,
    string? ProjectName = null);
