using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderPolicies;

/// <summary>
/// Query to list all available HTTP header policies.
/// </summary>
/// <param name="OrganizationId">The organization ID.</param>
/// <remarks>
/// <para>
/// This query requires <c>org:manage-governance</c> permission via <see cref="RequirePermissionAttribute"/>.
/// Only organization-level callers may discover header governance policies.
/// </para>
/// </remarks>
[RequirePermission("org:manage-governance")]
public record GetOrgHeaderPoliciesQuery(long OrganizationId) : IQuery<HeaderPolicyListDto>;
