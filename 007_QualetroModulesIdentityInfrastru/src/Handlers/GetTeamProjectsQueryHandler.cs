/*
 * Returns the projects a team belongs to, with each project's public id, name, the team's role and
 * when the membership was created. The organization and team are looked up by their public Guids,
 * and the team must belong to that organization. Their internal ids then select the membership
 * rows. Project details come from the project id resolver rather than a database join, and the
 * results are merged in memory.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Application.Queries.GetTeamProjects;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Handles <see cref="GetTeamProjectsQuery"/> by loading team memberships
/// and resolving project names through the project id resolver.
/// </summary>
public class GetTeamProjectsQueryHandler
    : IQueryHandler<GetTeamProjectsQuery, IReadOnlyList<TeamProjectDto>>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IProjectIdResolver _projectIdResolver;

    public GetTeamProjectsQueryHandler(
        IdentityDbContext dbContext,
        IProjectIdResolver projectIdResolver)
    {
        _dbContext = dbContext;
        _projectIdResolver = projectIdResolver;
    }

    public async Task<IReadOnlyList<TeamProjectDto>> Handle(
        GetTeamProjectsQuery request,
        CancellationToken cancellationToken)
    {
        // Resolve organization and team BigInt IDs from their public Guids
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // The team is matched on its public id and on the organization's internal id. A team with
        // that public id in another organization is reported as TEAM_NOT_FOUND.
        var team = await _dbContext.Teams
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId
                && t.OrganizationId == organization.Id, cancellationToken)
            ?? throw new NotFoundException("Team not found.", "TEAM_NOT_FOUND");

        // Load team-project memberships (BigInt-based, no cross-module navigation)
        var teamProjectData = await _dbContext.TeamProjects
            .AsNoTracking()
            .Where(tp => tp.TeamId == team.Id)
            .Select(tp => new { tp.ProjectId, tp.Role, tp.CreatedAt })
            .ToListAsync(cancellationToken);

        // A team with no memberships returns an empty list before the resolver is called, so the
        // resolver never gets an empty id list.
        if (teamProjectData.Count == 0)
            return [];

        // Resolve project names and public IDs
        var projectIds = teamProjectData.Select(a => a.ProjectId).ToList();
        // The resolver returns a dictionary keyed by internal project id. Memberships whose
        // project is missing from it are dropped by the Where below. For example, 3 membership
        // rows and 2 resolved projects give 2 DTOs.
        var projectInfo = await _projectIdResolver.GetProjectInfoByIdsAsync(
            projectIds, organization.Id, cancellationToken);

        // Reconstruct DTOs with Guid identifiers
        return teamProjectData
            .Where(a => projectInfo.ContainsKey(a.ProjectId))
            .Select(a => new TeamProjectDto(
                projectInfo[a.ProjectId].PublicId,
                projectInfo[a.ProjectId].Name,
                a.Role,
                a.CreatedAt))
            .ToList();
    }
}
