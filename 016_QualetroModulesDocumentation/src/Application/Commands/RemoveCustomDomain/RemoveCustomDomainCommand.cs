using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.RemoveCustomDomain;

/// <summary>
/// Portal settings need docs:manage-portal, not docs:write. Only project owners may remove the
/// domain.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Owner)]
public record RemoveCustomDomainCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long ModifiedByUserId) : ICommand, IProjectScoped;
