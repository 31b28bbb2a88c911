using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateProjectHeaderComponent;

/// <summary>
/// Requires specs:write and Editor project access. The header is defined at project level with a
/// SchemaType, and IsDeprecated has no default here, so every caller must pass it explicitly.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateProjectHeaderComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    string? Example,
    string? DefaultValue,
    bool IsDeprecated,
    long CreatorUserId) : ICommand<HeaderComponentDetailDto>, IProjectScoped;
