/*
 * Request to set or clear one page's locked flag, located by four public ids.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.SetDocPageLock;

/// <summary>
/// Asks only for the write permission, yet still the Admin project role; it returns a page detail
/// DTO.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record SetDocPageLockCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid PagePublicId,
    bool Locked,
    long ModifiedByUserId
) : ICommand<DocPageDetailDto>, IProjectScoped;
