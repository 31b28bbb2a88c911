/*
 * Carries one security scheme entry with its scopes and sort order; RowVersion defaults to null.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointSecuritySchemeDto(
    Guid Id,
    Guid SecuritySchemeComponentId,
    string Name,
    string Type,
    string[] Scopes,
    int SortOrder,
    string? RowVersion = null);
