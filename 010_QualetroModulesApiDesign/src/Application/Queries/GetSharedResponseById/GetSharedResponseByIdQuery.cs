using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSharedResponseById;

/// <summary>
/// Query to get a shared response by its public identifier
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSharedResponseByIdQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SharedResponsePublicId) : IQuery<SharedResponseDetailDto>, IProjectScoped;
