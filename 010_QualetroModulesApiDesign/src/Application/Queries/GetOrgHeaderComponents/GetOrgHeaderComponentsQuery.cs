using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderComponents;

/// <summary>
/// Query to list all HTTP header components.
/// </summary>
/// <param name="OrganizationId">The organization ID.</param>
/// <remarks>
/// <para>
/// This query requires <c>org:manage-governance</c> permission via <see cref="RequirePermissionAttribute"/>.
/// Only organization-level callers may discover header governance components across this organization.
/// </para>
/// </remarks>
[RequirePermission("org:manage-governance")]
public record GetOrgHeaderComponentsQuery(long OrganizationId) : IQuery<HeaderComponentListDto>;
