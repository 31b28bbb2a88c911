/*
 * Request to delete a personal variable within a project, returning no value, under the same
 * access attributes as creating one.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.DeletePersonalVariable;

[RequireProjectAccess(TeamProjectRole.Editor)]
[RequireOrgMembership]
public record DeletePersonalVariableCommand(
    Guid VariablePublicId,
    Guid ProjectPublicId,
    long UserId
) : ICommand, IProjectScoped;
