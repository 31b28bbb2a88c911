using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateSharedResponse;

/// <summary>
/// Needs the specs:write permission and at least Editor role on the project named by
/// ProjectPublicId. Unlike the other create commands, it carries no spec or version id.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateSharedResponseCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string? Description,
    string? ContentType,
    string? SchemaJson,
    string? Headers,
    string? Example,
    long CreatorUserId) : ICommand<SharedResponseDetailDto>, IProjectScoped;
