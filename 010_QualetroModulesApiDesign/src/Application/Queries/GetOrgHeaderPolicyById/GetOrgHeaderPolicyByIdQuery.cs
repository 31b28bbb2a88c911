/*
 * Query pairing an organization id with a header policy's public Guid, answered by one
 * HeaderPolicyDetailDto and marked with the governance-management permission.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderPolicyById;

[RequirePermission(Permissions.OrgManageGovernance)]
public record GetOrgHeaderPolicyByIdQuery(long OrganizationId, Guid HeaderPolicyPublicId) : IQuery<HeaderPolicyDetailDto>;
