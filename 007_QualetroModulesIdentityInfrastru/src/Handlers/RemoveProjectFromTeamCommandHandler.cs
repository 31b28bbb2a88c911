/*
 * Unassigns a project from a team by resolving four things in order: the organization, the team
 * within it, the project's internal id and the team-project link row. Each missing item throws
 * NotFoundException with its own error code, so callers can tell which lookup failed. Only after
 * all four are found is the link row removed and saved, and the removal logged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.RemoveProjectFromTeam;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class RemoveProjectFromTeamCommandHandler : ICommandHandler<RemoveProjectFromTeamCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IProjectIdResolver _projectIdResolver;
    private readonly ILogger<RemoveProjectFromTeamCommandHandler> _logger;

    public RemoveProjectFromTeamCommandHandler(
        IdentityDbContext dbContext,
        IProjectIdResolver projectIdResolver,
        ILogger<RemoveProjectFromTeamCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectIdResolver = projectIdResolver;
        _logger = logger;
    }

    public async Task Handle(RemoveProjectFromTeamCommand request, CancellationToken cancellationToken)
    {
        // The organization is matched by public id alone, with no soft-delete filter.
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        // Requiring the team's OrganizationId to match means a team from another organization is
        // reported as not found.
        var team = await _dbContext.Teams
            .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId && t.OrganizationId == organization.Id, cancellationToken);

        if (team is null)
        {
            throw new NotFoundException("Team not found.", "TEAM_NOT_FOUND");
        }

        // The resolver is given the organization id, and a null result means no project in this
        // organization matched.
        var projectId = await _projectIdResolver.ResolveProjectIdAsync(request.ProjectPublicId, organization.Id, cancellationToken);
        if (projectId is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // This lookup is tracked, unlike nothing earlier, because the entity is passed to Remove
        // below.
        var teamProject = await _dbContext.TeamProjects
            .FirstOrDefaultAsync(tp => tp.TeamId == team.Id && tp.ProjectId == projectId.Value, cancellationToken);

        if (teamProject is null)
        {
            throw new NotFoundException("Team-project assignment not found.", "TEAM_PROJECT_NOT_FOUND");
        }

        _dbContext.TeamProjects.Remove(teamProject);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Logging happens only after a successful save, and it records internal ids rather than
        // the public ids from the request.
        _logger.LogInformation(
            "Project {ProjectId} removed from team {TeamId} by user {UserId}",
            projectId, team.Id, request.UserId);
    }
}
