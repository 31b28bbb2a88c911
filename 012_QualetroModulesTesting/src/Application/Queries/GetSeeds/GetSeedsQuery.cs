using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetSeeds;

/// <summary>
/// Authorization: project-level via ProjectPublicId. Seeds are project-scoped.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccess]
public record GetSeedsQuery(long OrganizationId, Guid ProjectPublicId, int Skip = 0, int Take = 100) : IQuery<SeedListDto>, IProjectScoped;
