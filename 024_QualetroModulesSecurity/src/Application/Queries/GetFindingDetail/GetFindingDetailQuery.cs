/*
 * Request for one finding's detail DTO, identified by organization, project public id and finding
 * public id, with the same attribute checks.
 */
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetFindingDetail;

[RequirePermission("security:read")]
[RequireProjectAccess]
public record GetFindingDetailQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FindingPublicId) : IQuery<SecurityFindingDetailDto>, IProjectScoped;
