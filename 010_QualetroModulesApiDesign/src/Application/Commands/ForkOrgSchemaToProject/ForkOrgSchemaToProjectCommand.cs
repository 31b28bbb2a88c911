using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ForkOrgSchemaToProject;

/// <summary>
/// Command to fork a shared schema from org into a project scope
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ForkOrgSchemaToProjectCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SourceSharedSchemaPublicId,
    long CreatorUserId) : ICommand<SharedSchemaDetailDto>, IProjectScoped
{
}
