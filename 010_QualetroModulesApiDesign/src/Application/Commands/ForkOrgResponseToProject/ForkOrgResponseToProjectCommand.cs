using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ForkOrgResponseToProject;

/// <summary>
/// Command to fork a shared response from org into a project scope
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ForkOrgResponseToProjectCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SourceSharedResponsePublicId,
    long CreatorUserId) : ICommand<SharedResponseDetailDto>, IProjectScoped
{
}
