using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

/// <summary>
/// Project access granted through teams: the user is a member of a team of the organization that
/// holds the project with at least the required role.
/// </summary>
public class TeamProjectAccessChecker : ITeamProjectAccessChecker
{
    private readonly IdentityDbContext _dbContext;

    public TeamProjectAccessChecker(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Task<bool> HasProjectAccessByIdAsync(
        long userId,
        long organizationId,
        long projectId,
        TeamProjectRole minimumRole,
        CancellationToken ct = default) =>
        _dbContext.TeamProjects
            .AsNoTracking()
            .AnyAsync(tp => tp.ProjectId == projectId
                && tp.Role >= minimumRole
                && tp.Team.OrganizationId == organizationId
                && tp.Team.Members.Any(m => m.UserId == userId), ct);
}
