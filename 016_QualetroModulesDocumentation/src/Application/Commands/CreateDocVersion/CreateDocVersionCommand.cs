/*
 * Immutable command record naming a project, a documentation and the creating user; it is answered
 * with CreateDocVersionResult and requires docs:publish plus the Editor project role.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.CreateDocVersion;

[RequirePermission("docs:publish")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateDocVersionCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long CreatedByUserId) : ICommand<CreateDocVersionResult>, IProjectScoped;
