/*
 * Lists a team's members by resolving the organization from its public id, then the team within
 * that organization, then projecting the team's member rows into TeamMemberDto records. Every
 * query is no-tracking, so nothing returned is attached to the context.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetTeamMembers;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetTeamMembersQueryHandler : IQueryHandler<GetTeamMembersQuery, IReadOnlyList<TeamMemberDto>>
{
    private readonly IdentityDbContext _dbContext;

    public GetTeamMembersQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<TeamMemberDto>> Handle(GetTeamMembersQuery request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken);
        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        // Matching on OrganizationId as well means a team public id belonging to another
        // organization yields TEAM_NOT_FOUND rather than its members.
        var team = await _dbContext.Teams
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.PublicId == request.TeamPublicId && t.OrganizationId == organization.Id, cancellationToken);
        if (team is null)
        {
            throw new NotFoundException("Team not found.", "TEAM_NOT_FOUND");
        }

        // A team with no members gives an empty list, not an error; members with a null Name sort
        // by their Email instead.
        return await _dbContext.TeamMembers
            .AsNoTracking()
            .Where(tm => tm.TeamId == team.Id)
            .OrderBy(tm => tm.User.Name ?? tm.User.Email)
            .Select(tm => new TeamMemberDto(
                tm.User.PublicId,
                tm.User.Email,
                tm.User.Name,
                tm.User.AvatarUrl,
                tm.CreatedAt))
            .ToListAsync(cancellationToken);
    }
}
