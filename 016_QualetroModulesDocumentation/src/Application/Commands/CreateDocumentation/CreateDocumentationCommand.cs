/*
 * Command record naming a project, an organization and the creating user; it requires docs:write
 * plus the Editor project role and is answered with CreateDocumentationResult.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.CreateDocumentation;

[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateDocumentationCommand(
    Guid ProjectPublicId,
    long OrganizationId,
    long CreatedByUserId) : ICommand<CreateDocumentationResult>, IProjectScoped;
