/*
 * Requests a visibility change for one documentation version, found by project, documentation and
 * version public ids, yielding a DocVersionDto.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Enums;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdateDocVersionVisibility;

/// <summary>
/// Needs docs:manage-portal rather than docs:publish, plus Editor project role.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateDocVersionVisibilityCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    DocVisibility Visibility,
    long ModifiedByUserId,
    byte[]? ExpectedRowVersion = null
) : ICommand<DocVersionDto>, IProjectScoped;
