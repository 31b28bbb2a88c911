using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.RemoveCustomDomain;

/// <summary>
/// Portal settings need docs:manage-portal, not docs:write. Only project admins may remove the
/// domain.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record RemoveCustomDomainCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long ModifiedByUserId) : ICommand, IProjectScoped;
