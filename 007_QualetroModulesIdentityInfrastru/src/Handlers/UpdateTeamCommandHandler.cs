using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.UpdateTeam;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Renames a team of an organization and replaces its description, rejecting a name another team
/// of that organization already has.
/// </summary>
public class UpdateTeamCommandHandler : ICommandHandler<UpdateTeamCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ILogger<UpdateTeamCommandHandler> _logger;

    public UpdateTeamCommandHandler(
        IdentityDbContext dbContext,
        ILogger<UpdateTeamCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task Handle(UpdateTeamCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ValidationException("Team name is required.", "TEAM_NAME_REQUIRED");

        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization == null)
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Matching on both ids keeps a team public id from another organization from being changed
        // here.
        var team = await _dbContext.Teams
            .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId && t.OrganizationId == organization.Id, cancellationToken);

        if (team == null)
            throw new NotFoundException("Team not found.", "TEAM_NOT_FOUND");

        // The same exact-equality name check as on create, leaving this team out.
        var name = request.Name.Trim();
        var exists = await _dbContext.Teams
            .AnyAsync(t => t.OrganizationId == organization.Id && t.Name == name && t.Id != team.Id, cancellationToken);

        if (exists)
            throw new ConflictException("A team with this name already exists.", "TEAM_NAME_DUPLICATE");

        team.Update(name, request.Description);
        team.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Team {TeamId} '{TeamName}' updated in organization {OrgId} by user {UserId}",
            team.Id, team.Name, organization.Id, request.UserId);
    }
}
