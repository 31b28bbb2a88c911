/*
 * Requests a status change for one documentation version, found by project, documentation and
 * version public ids, yielding a DocVersionDto.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdateDocVersionStatus;

/// <summary>
/// Needs the docs:publish permission and Editor project role; ExpectedRowVersion defaults to null.
/// </summary>
[RequirePermission("docs:publish")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateDocVersionStatusCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    DocVersionStatus TargetStatus,
    long ModifiedByUserId,
    byte[]? ExpectedRowVersion = null
) : ICommand<DocVersionDto>, IProjectScoped;
