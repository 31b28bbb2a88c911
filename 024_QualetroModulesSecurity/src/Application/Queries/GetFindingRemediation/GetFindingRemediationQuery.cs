/*
 * Request for a finding's remediation DTO; unlike the detail query, it also carries the calling
 * user's id alongside the organization, project and finding ids.
 */
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetFindingRemediation;

[RequirePermission("security:read")]
[RequireProjectAccess]
public record GetFindingRemediationQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FindingPublicId,
    long CurrentUserId) : IQuery<FindingRemediationDto>, IProjectScoped;
