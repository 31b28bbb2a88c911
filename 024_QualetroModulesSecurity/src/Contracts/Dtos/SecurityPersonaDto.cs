/*
 * Persona read model whose auth config appears only as masked JSON.
 */
namespace Qualetro.Modules.Security.Contracts.Dtos;

public record SecurityPersonaDto(
    Guid Id,
    string Name,
    string? Description,
    string? MaskedAuthConfigJson,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);
