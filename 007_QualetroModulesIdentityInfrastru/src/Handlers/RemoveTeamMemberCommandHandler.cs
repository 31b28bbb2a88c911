/*
 * Removes a user from a team in four steps. The organization and team are read without change
 * tracking, since only their ids are used. The user's public id is then turned into an internal
 * user id through the organization membership table, so a user outside the organization is
 * rejected before the team is checked. Last, the team membership row is loaded with tracking,
 * removed and saved, and the removal is logged.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Application.Commands.RemoveTeamMember;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class RemoveTeamMemberCommandHandler : ICommandHandler<RemoveTeamMemberCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly ILogger<RemoveTeamMemberCommandHandler> _logger;

    public RemoveTeamMemberCommandHandler(IdentityDbContext dbContext, ILogger<RemoveTeamMemberCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task Handle(RemoveTeamMemberCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);

        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        var team = await _dbContext.Teams
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId && t.OrganizationId == organization.Id, cancellationToken);

        if (team is null)
        {
            throw new NotFoundException("Team not found.", "TEAM_NOT_FOUND");
        }

        // The query projects only UserId; when no membership row matches, FirstOrDefaultAsync
        // returns the default value of the id type.
        var targetUserId = await _dbContext.OrganizationMembers
            .Where(m => m.OrganizationId == organization.Id && m.User.PublicId == request.UserPublicId)
            .Select(m => m.UserId)
            .FirstOrDefaultAsync(cancellationToken);

        // Comparing with default treats a missing membership as "not an org member". This case
        // gets its own error code, separate from a user who is in the organization but not on the
        // team.
        if (targetUserId == default)
        {
            throw new NotFoundException("User is not a member of this organization.", "USER_NOT_ORG_MEMBER");
        }

        // Tracked, because the row is removed below.
        var teamMember = await _dbContext.TeamMembers
            .FirstOrDefaultAsync(tm => tm.TeamId == team.Id && tm.UserId == targetUserId, cancellationToken);

        if (teamMember is null)
        {
            throw new NotFoundException("This user is not a member of this team.", "TEAM_MEMBER_NOT_FOUND");
        }

        _dbContext.TeamMembers.Remove(teamMember);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "User {TargetUserId} removed from team {TeamId} in organization {OrgId} by user {UserId}",
            targetUserId, team.Id, organization.Id, request.UserId);
    }
}
