/*
 * Recalculates the governance score of one specification on demand and returns it as a DTO. It
 * first checks that the project belongs to the organization and that the specification is live in
 * that project. It then hands the work to the score refresher and copies the returned snapshot's
 * figures into the result.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CalculateGovernanceScore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CalculateGovernanceScoreCommandHandler : ICommandHandler<CalculateGovernanceScoreCommand, GovernanceScoreDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IGovernanceScoreRefresher _refresher;
    private readonly ICurrentUserService _currentUser;

    public CalculateGovernanceScoreCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IGovernanceScoreRefresher refresher,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _refresher = refresher;
        _currentUser = currentUser;
    }

    public async Task<GovernanceScoreDto> Handle(CalculateGovernanceScoreCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // The specification is read without tracking and passed whole to the refresher; a missing,
        // deleted or other-project one raises a not-found error with code SPEC_NOT_FOUND.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        // The actor comes from the current user, not the command, with the e-mail used when there
        // is no name.
        var snapshot = await _refresher.RefreshAsync(
            spec,
            projectId,
            request.OrganizationId,
            _currentUser.UserId,
            _currentUser.Name ?? _currentUser.Email,
            cancellationToken);

        // The DTO is keyed by the specification's public ID, never its internal Id, and takes
        // every score and count from the snapshot.
        return new GovernanceScoreDto(
            spec.PublicId,
            snapshot.OverallScore,
            snapshot.StyleGuideScore,
            snapshot.DocumentationScore,
            snapshot.SecurityScore,
            snapshot.ConsistencyScore,
            snapshot.ViolationErrorCount,
            snapshot.ViolationWarningCount,
            snapshot.ViolationInfoCount,
            snapshot.BreakingChangeCount,
            snapshot.CalculatedAt);
    }
}
