/*
 * Creates a team inside an existing organization. It looks up the organization by public id,
 * refuses a second team with the same name in that organization, builds the entity, records the
 * creating user, saves it, logs the creation and returns a DTO. Both lookups and the insert go
 * through the one injected IdentityDbContext.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.CreateTeam;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class CreateTeamCommandHandler : ICommandHandler<CreateTeamCommand, TeamDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ILogger<CreateTeamCommandHandler> _logger;

    public CreateTeamCommandHandler(
        IdentityDbContext dbContext,
        ILogger<CreateTeamCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<TeamDto> Handle(CreateTeamCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization == null)
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Names must be unique only within one organization: the same name in another organization
        // passes, but a second "Ops" in this organization throws a conflict before anything is
        // added.
        var exists = await _dbContext.Teams
            .AnyAsync(t => t.OrganizationId == organization.Id && t.Name == request.Name, cancellationToken);

        if (exists)
            throw new ConflictException("A team with this name already exists.", "TEAM_NAME_DUPLICATE");

        var team = Team.Create(organization.Id, request.Name, request.Description);
        // The requesting user is recorded through SetCreated before the entity is added and saved.
        team.SetCreated(request.UserId);

        _dbContext.Teams.Add(team);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The log entry and the DTO are built only after the save succeeds, because a failed save
        // throws first.
        _logger.LogInformation(
            "Team {TeamId} '{TeamName}' created in organization {OrgId} by user {UserId}",
            team.Id, team.Name, organization.Id, request.UserId);

        return new TeamDto(team.PublicId, team.Name, team.Description, 0, 0, team.CreatedAt);
    }
}
