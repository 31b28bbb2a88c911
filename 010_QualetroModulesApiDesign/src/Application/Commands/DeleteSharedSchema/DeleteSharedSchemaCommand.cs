/*
 * Immutable request to delete one shared schema, naming its organization, project and acting user.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteSharedSchema;

/// <summary>
/// Declares specs:write permission and the Editor project role.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteSharedSchemaCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SharedSchemaPublicId,
    long UserId
) : ICommand, IProjectScoped;
