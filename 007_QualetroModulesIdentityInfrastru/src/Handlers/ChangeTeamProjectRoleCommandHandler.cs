/*
 * Changes the project role of a team's assignment to a project within one organization. It
 * resolves the organization, the team inside it, the project id through the resolver, and then the
 * TeamProjects row keyed by team id and project id. Each lookup that finds nothing throws a
 * NotFoundException with its own code. On success it changes the role, stamps the acting user as
 * modifier, saves and logs.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.ChangeTeamProjectRole;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Handles changing the project role for a team's project assignment.
/// </summary>
public class ChangeTeamProjectRoleCommandHandler : ICommandHandler<ChangeTeamProjectRoleCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IProjectIdResolver _projectIdResolver;
    private readonly ILogger<ChangeTeamProjectRoleCommandHandler> _logger;

    public ChangeTeamProjectRoleCommandHandler(
        IdentityDbContext dbContext,
        IProjectIdResolver projectIdResolver,
        ILogger<ChangeTeamProjectRoleCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectIdResolver = projectIdResolver;
        _logger = logger;
    }

    public async Task Handle(ChangeTeamProjectRoleCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        // Filtering by OrganizationId as well means a team public id from another organization
        // reports TEAM_NOT_FOUND.
        var team = await _dbContext.Teams
            .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId && t.OrganizationId == organization.Id, cancellationToken);

        if (team is null)
        {
            throw new NotFoundException("Team not found.", "TEAM_NOT_FOUND");
        }

        // The resolver is given the organization id; a null result is treated as a project that is
        // not found.
        var projectId = await _projectIdResolver.ResolveProjectIdAsync(
            request.ProjectPublicId, organization.Id, cancellationToken);

        if (projectId is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // projectId.Value is read only after the null check above.
        var teamProject = await _dbContext.TeamProjects
            .FirstOrDefaultAsync(tp => tp.TeamId == team.Id && tp.ProjectId == projectId.Value, cancellationToken);

        if (teamProject is null)
        {
            throw new NotFoundException("Team-project assignment not found.", "TEAM_PROJECT_NOT_FOUND");
        }

        teamProject.ChangeRole(request.NewRole);
        teamProject.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // This runs only after the save succeeds and logs internal ids rather than public ids.
        _logger.LogInformation(
            "Team-project role changed for team {TeamId}, project {ProjectId} to {Role} by user {UserId}",
            team.Id, projectId.Value, request.NewRole, request.UserId);
    }
}
