/*
 * Links a project to a team with a given role. Handle resolves the organization by public id and
 * the team inside it, then gets the project's internal id from IProjectIdResolver scoped to that
 * organization. It rejects an existing team-project pair, saves a new TeamProject stamped with the
 * acting user and logs the assignment.
 */
using MediatR;

using Qualetro.Modules.Identity.Application.Commands.AssignProjectToTeam;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class AssignProjectToTeamCommandHandler : ICommandHandler<AssignProjectToTeamCommand>
{
    private readonly IdentityDbContext _dbContext;
    /// <summary>
    /// Project ids come from this resolver rather than from IdentityDbContext; a null result means
    /// no project with that public id was found for the organization.
    /// </summary>
    private readonly IProjectIdResolver _projectIdResolver;
    private readonly ILogger<AssignProjectToTeamCommandHandler> _logger;

    public AssignProjectToTeamCommandHandler(
        IdentityDbContext dbContext,
        IProjectIdResolver projectIdResolver,
        ILogger<AssignProjectToTeamCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectIdResolver = projectIdResolver;
        _logger = logger;
    }

    public async Task Handle(AssignProjectToTeamCommand request, CancellationToken cancellationToken)
    {
        // Resolve org
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Resolve team
        var team = await _dbContext.Teams
            .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId && t.OrganizationId == organization.Id, cancellationToken)
            ?? throw new NotFoundException("Team not found.", "TEAM_NOT_FOUND");

        // Resolve project
        var projectId = await _projectIdResolver.ResolveProjectIdAsync(
            request.ProjectPublicId, organization.Id, cancellationToken);

        // A missing project is reported before the duplicate check, which needs the project's
        // internal id.
        if (!projectId.HasValue)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Check duplicate
        var exists = await _dbContext.TeamProjects.AnyAsync(
            tp => tp.TeamId == team.Id && tp.ProjectId == projectId.Value, cancellationToken);

        // Only team and project are compared, not the role, so assigning the same project to the
        // same team with a different role is also rejected as a conflict.
        if (exists)
            throw new ConflictException("This project is already assigned to this team.", "TEAM_PROJECT_ALREADY_EXISTS");

        // request.Role is stored on the link as given; this handler does not check it.
        var teamProject = TeamProject.Create(team.Id, projectId.Value, request.Role);
        teamProject.SetCreated(request.UserId);

        _dbContext.TeamProjects.Add(teamProject);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Project {ProjectId} assigned to team {TeamId} with role {Role} by user {UserId}",
            projectId.Value, team.Id, request.Role, request.UserId);
    }
}
