/*
 * Query record requesting a ProjectHealthScoreDto for one project, keyed by organization id and
 * project public Guid.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetProjectHealthScore;

[RequirePermission(Permissions.CatalogRead)]
[RequireProjectAccess]
public record GetProjectHealthScoreQuery(long OrganizationId, Guid ProjectPublicId) : IQuery<ProjectHealthScoreDto>, IProjectScoped;
