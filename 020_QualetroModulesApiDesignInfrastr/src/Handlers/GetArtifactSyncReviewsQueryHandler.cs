/*
 * Returns a project's open artifact sync reviews in two awaited steps: it resolves the request's
 * public project id, with its organization id, through the projects database context, then asks
 * the review queue for that project's open reviews.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Queries.GetArtifactSyncReviews;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetArtifactSyncReviewsQueryHandler : IQueryHandler<GetArtifactSyncReviewsQuery, IReadOnlyList<ArtifactSyncReviewDto>>
{
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IArtifactSyncReviewQueue _reviewQueue;

    public GetArtifactSyncReviewsQueryHandler(
        ProjectsDbContext projectsDbContext,
        IArtifactSyncReviewQueue reviewQueue)
    {
        _projectsDbContext = projectsDbContext;
        _reviewQueue = reviewQueue;
    }

    public async Task<IReadOnlyList<ArtifactSyncReviewDto>> Handle(GetArtifactSyncReviewsQuery request, CancellationToken cancellationToken)
    {
        // The queue is keyed by this resolved id, not the public one, so the lookup must finish
        // first.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // The queue's list is returned as is, with no mapping here.
        return await _reviewQueue.GetOpenForProjectAsync(projectId, cancellationToken);
    }
}
