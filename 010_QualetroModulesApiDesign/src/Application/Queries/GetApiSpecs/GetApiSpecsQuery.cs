/*
 * Requests a project's API specs as a list, paged by Skip and Take, which default to 0 and 50.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecs;

/// <summary>
/// Gated by the specs:read permission and project Viewer role on ProjectPublicId.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetApiSpecsQuery(long OrganizationId, Guid ProjectPublicId, long UserId, int Skip = 0, int Take = 50) : IQuery<ApiSpecListDto>, IProjectScoped;
