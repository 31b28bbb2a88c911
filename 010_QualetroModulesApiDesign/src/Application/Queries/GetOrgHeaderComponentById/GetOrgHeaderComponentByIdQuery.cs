using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgHeaderComponentById;

/// <summary>
/// Query to retrieve a specific HTTP header component by its public ID.
/// </summary>
/// <param name="OrganizationId">The organization ID.</param>
/// <param name="HeaderComponentPublicId">The header component public ID.</param>
/// <remarks>
/// <para>
/// This query requires <c>org:manage-governance</c> permission via <see cref="RequirePermissionAttribute"/>.
/// Only organization-level callers may view header component governance details.
/// </para>
/// </remarks>
[RequirePermission("org:manage-governance")]
public record GetOrgHeaderComponentByIdQuery(long OrganizationId, Guid HeaderComponentPublicId) : IQuery<HeaderComponentDetailDto>;
