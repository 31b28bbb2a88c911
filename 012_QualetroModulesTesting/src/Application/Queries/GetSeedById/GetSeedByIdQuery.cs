using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetSeedById;

/// <summary>
/// Authorization: project-level via ProjectPublicId.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccess]
public record GetSeedByIdQuery(long OrganizationId, Guid ProjectPublicId, Guid SeedPublicId) : IQuery<SeedDetailDto>, IProjectScoped;
