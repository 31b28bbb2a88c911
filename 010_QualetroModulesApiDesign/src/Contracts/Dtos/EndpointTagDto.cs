/*
 * Carries one tag's display data, endpoint count and timestamps; Description, ModifiedAt and
 * RowVersion may be null, and RowVersion defaults to null.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointTagDto(
    Guid Id,
    string Name,
    string? Description,
    int Order,
    string Icon,
    int EndpointCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);
