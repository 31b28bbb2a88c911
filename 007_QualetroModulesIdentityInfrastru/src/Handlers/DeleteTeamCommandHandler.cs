/*
 * Removes a team from an organization after confirming that both exist and that the team belongs
 * to that organization, then logs who deleted it.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.DeleteTeam;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class DeleteTeamCommandHandler : ICommandHandler<DeleteTeamCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ILogger<DeleteTeamCommandHandler> _logger;

    public DeleteTeamCommandHandler(
        IdentityDbContext dbContext,
        ILogger<DeleteTeamCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task Handle(DeleteTeamCommand request, CancellationToken cancellationToken)
    {
        // The organization is read without tracking because only its Id is used. The team below is
        // tracked so that Remove can mark it for deletion.
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization == null)
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Filtering on the organization id as well means a team public id from another
        // organization gives TEAM_NOT_FOUND.
        var team = await _dbContext.Teams
            .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId && t.OrganizationId == organization.Id, cancellationToken);

        if (team == null)
            throw new NotFoundException("Team not found.", "TEAM_NOT_FOUND");

        _dbContext.Teams.Remove(team);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The name and ids come from the in-memory team object, which still holds them after the
        // row is deleted. This logging only runs if the save succeeds.
        _logger.LogInformation(
            "Team {TeamId} '{TeamName}' deleted from organization {OrgId} by user {UserId}",
            team.Id, team.Name, organization.Id, request.UserId);
    }
}
