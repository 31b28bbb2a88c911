/*
 * Immutable team summary pairing name and description with member and project counts.
 */
namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record TeamDto(
    Guid Id,
    string Name,
    string? Description,
    int MemberCount,
    int ProjectCount,
    DateTime CreatedAt
);
