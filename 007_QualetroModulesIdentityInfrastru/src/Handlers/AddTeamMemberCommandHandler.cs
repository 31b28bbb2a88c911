/*
 * Adds an existing organization member to a team. Handle resolves the organization by public id,
 * then the team and the target user within that organization, so ids from another organization
 * surface as not-found errors. It rejects a duplicate team membership, saves a new TeamMember
 * stamped with the acting user and logs the addition using internal ids.
 */
using MediatR;

using Qualetro.Modules.Identity.Application.Commands.AddTeamMember;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class AddTeamMemberCommandHandler : ICommandHandler<AddTeamMemberCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ILogger<AddTeamMemberCommandHandler> _logger;

    public AddTeamMemberCommandHandler(
        IdentityDbContext dbContext,
        ILogger<AddTeamMemberCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task Handle(AddTeamMemberCommand request, CancellationToken cancellationToken)
    {
        // Resolve org
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Resolve team
        var team = await _dbContext.Teams
            .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId && t.OrganizationId == organization.Id, cancellationToken)
            ?? throw new NotFoundException("Team not found.", "TEAM_NOT_FOUND");

        // Resolve target user in org
        var targetUserId = await _dbContext.OrganizationMembers
            .Where(m => m.OrganizationId == organization.Id && m.User.PublicId == request.UserPublicId)
            .Select(m => m.UserId)
            .FirstOrDefaultAsync(cancellationToken);

        // The query projects UserId, so when no membership row matches, FirstOrDefaultAsync
        // returns the default 0. A user outside the organization is reported as not found rather
        // than being added.
        if (targetUserId == 0)
            throw new NotFoundException("User is not a member of this organization.", "USER_NOT_ORG_MEMBER");

        // Check duplicate
        var exists = await _dbContext.TeamMembers.AnyAsync(
            tm => tm.TeamId == team.Id && tm.UserId == targetUserId, cancellationToken);

        // Checked before the insert so that a repeated add gets a ConflictException instead of a
        // second row for the same team and user.
        if (exists)
            throw new ConflictException("This user is already a member of this team.", "TEAM_MEMBER_ALREADY_EXISTS");

        // The creator recorded is the acting user from the request, not the user being added to
        // the team.
        var teamMember = TeamMember.Create(team.Id, targetUserId);
        teamMember.SetCreated(request.UserId);

        _dbContext.TeamMembers.Add(teamMember);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "User {TargetUserId} added to team {TeamId} in organization {OrgId} by user {UserId}",
            targetUserId, team.Id, organization.Id, request.UserId);
    }
}
