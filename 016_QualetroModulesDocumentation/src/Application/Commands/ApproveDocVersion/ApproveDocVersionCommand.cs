/*
 * Requests approval of a documentation version, requiring the DocsPublish permission and Editor
 * project access; it implements the non-generic ICommand, so it declares no result type.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.ApproveDocVersion;

[RequirePermission(Permissions.DocsPublish)]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ApproveDocVersionCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    long ApprovedByUserId) : ICommand, IProjectScoped;
