/*
 * Requests a DomainHealthDto for one documentation in a project, gated by docs:manage-portal
 * permission and project access.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDomainHealth;

[RequirePermission("docs:manage-portal")]
[RequireProjectAccess]
public record GetDomainHealthQuery(Guid ProjectPublicId, Guid DocumentationPublicId)
    : IQuery<DomainHealthDto>, IProjectScoped;
