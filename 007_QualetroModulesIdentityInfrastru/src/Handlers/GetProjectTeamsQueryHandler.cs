/*
 * Looks up an organization by its public id, then a project within it through the injected
 * resolver, and lists the teams linked to that project through TeamProject rows. Each team comes
 * back as a DTO with the team's public id and name plus the link's role and creation time. A
 * missing organization or project throws NotFoundException with a code before any team query runs.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetProjectTeams;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Handles GetProjectTeamsQuery: resolves org + project, returns all Teams that have this
/// project aggregated into them via TeamProject rows.
/// </summary>
public class GetProjectTeamsQueryHandler : IQueryHandler<GetProjectTeamsQuery, IReadOnlyList<ProjectTeamDto>>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IProjectIdResolver _projectIdResolver;

    public GetProjectTeamsQueryHandler(IdentityDbContext dbContext, IProjectIdResolver projectIdResolver)
    {
        _dbContext = dbContext;
        _projectIdResolver = projectIdResolver;
    }

    public async Task<IReadOnlyList<ProjectTeamDto>> Handle(GetProjectTeamsQuery request, CancellationToken cancellationToken)
    {
        // The organization is read untracked because only its internal Id is used afterwards.
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // The resolver gets the organization's internal Id along with the project public id, and a
        // null result is reported as PROJECT_NOT_FOUND.
        var projectId = await _projectIdResolver.ResolveProjectIdAsync(
            request.ProjectPublicId, organization.Id, cancellationToken);

        if (projectId is null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Team columns are read directly in the projection, giving one DTO per TeamProject row; a
        // project with no linked teams yields an empty list rather than an error.
        var teams = await _dbContext.TeamProjects
            .AsNoTracking()
            .Where(tp => tp.ProjectId == projectId.Value)
            .Include(tp => tp.Team)
            .Select(tp => new ProjectTeamDto(
                tp.Team.PublicId,
                tp.Team.Name,
                tp.Role,
                tp.CreatedAt))
            .ToListAsync(cancellationToken);

        return teams;
    }
}
