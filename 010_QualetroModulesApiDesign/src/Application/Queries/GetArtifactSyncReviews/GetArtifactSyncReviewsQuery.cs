using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetArtifactSyncReviews;

/// <summary>
/// Callers need the specs:read permission and at least Viewer role on the project identified by
/// ProjectPublicId.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetArtifactSyncReviewsQuery(Guid ProjectPublicId, long OrganizationId) : IQuery<IReadOnlyList<ArtifactSyncReviewDto>>, IProjectScoped;
