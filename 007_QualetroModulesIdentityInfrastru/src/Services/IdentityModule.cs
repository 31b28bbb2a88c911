/*
 * Answers read-only questions from other modules about users, organizations, memberships and
 * teams, each method running its own queries against the injected IdentityDbContext. Every query
 * uses AsNoTracking and most project straight into DTOs, ids or scalars, so nothing returned is
 * tracked by the context. The organization lookups skip soft-deleted organizations, while the
 * plain member and team counts filter only by organization id. The methods do not call each other
 * and need no call order, but they share one context, which EF Core does not allow to run
 * overlapping queries.
 */
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

public class IdentityModule(IdentityDbContext dbContext) : IIdentityModule
{
    public async Task<IReadOnlyList<UserBasicDto>> GetUsersByIdsAsync(
        IEnumerable<long> userIds,
        CancellationToken cancellationToken = default)
    {
        // Distinct drops repeated ids before they go into the IN list, so [3, 3, 7] queries [3,
        // 7]. Empty input returns an empty list with no database round trip. Ids with no user
        // simply yield no row, and the result order is not tied to the input order.
        var idList = userIds.Distinct().ToList();
        if (idList.Count == 0)
            return [];

        return await dbContext.Users
            .AsNoTracking()
            .Where(u => idList.Contains(u.Id))
            .Select(u => new UserBasicDto(u.Id, u.PublicId, u.Name, u.Email, u.AvatarUrl, u.PreferredTimeZone))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Null comes back both when the organization is missing or deleted and when its stored JSON is
    /// null, so callers cannot tell these apart.
    /// </summary>
    public async Task<string?> GetDefaultVersioningStrategyJsonAsync(
        long organizationId,
        CancellationToken cancellationToken = default)
        => await dbContext.Organizations
            .AsNoTracking()
            .Where(o => o.Id == organizationId && !o.IsDeleted)
            .Select(o => o.DefaultVersioningStrategyJson)
            .FirstOrDefaultAsync(cancellationToken);

    public async Task<string?> GetOrganizationSlugAsync(
        long organizationId,
        CancellationToken cancellationToken = default)
        => await dbContext.Organizations
            .AsNoTracking()
            .Where(o => o.Id == organizationId && !o.IsDeleted)
            .Select(o => o.Slug)
            .FirstOrDefaultAsync(cancellationToken);

    public async Task<long?> GetUserIdByPublicIdAsync(
        Guid publicId,
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        // The join with membership rows means a user id comes back only if the user belongs to the
        // given organization. The cast to long? makes a non-match null rather than 0.
        return await dbContext.Users
            .AsNoTracking()
            .Where(u => u.PublicId == publicId)
            .Join(
                dbContext.OrganizationMembers.AsNoTracking(),
                user => user.Id,
                member => member.UserId,
                (user, member) => new { user.Id, member.OrganizationId })
            .Where(x => x.OrganizationId == organizationId)
            .Select(x => (long?)x.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<long?> GetOrganizationIdForMemberAsync(
        Guid organizationPublicId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        // Returns the internal organization id only when the organization exists, is not deleted
        // and the user has a membership row in it.
        return await dbContext.Organizations
            .AsNoTracking()
            .Where(o => o.PublicId == organizationPublicId && !o.IsDeleted)
            .Join(
                dbContext.OrganizationMembers.AsNoTracking().Where(m => m.UserId == userId),
                org => org.Id,
                member => member.OrganizationId,
                (org, _) => (long?)org.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<OrgTeamSummaryDto>> GetTeamsForOrgAsync(
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        return await dbContext.Teams
            .AsNoTracking()
            .Where(t => t.OrganizationId == organizationId)
            .OrderBy(t => t.Name)
            .Select(t => new OrgTeamSummaryDto(t.Id, t.PublicId, t.Name))
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyDictionary<long, IReadOnlyList<long>>> GetProjectTeamMembershipsAsync(
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        // Reads team-to-project links as flat (ProjectId, TeamId) pairs, then groups them in
        // memory. Rows (p1, t1), (p1, t2) and (p2, t1) become {p1: [t1, t2], p2: [t1]}. Projects
        // with no team in this organization get no key.
        var rows = await (
            from team in dbContext.Teams.AsNoTracking().Where(t => t.OrganizationId == organizationId)
            from tp in team.Projects
            select new { ProjectId = tp.ProjectId, TeamId = team.Id }
        ).ToListAsync(cancellationToken);

        return rows
            .GroupBy(r => r.ProjectId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<long>)g.Select(x => x.TeamId).Distinct().ToList());
    }

    public async Task<ProjectOwnerInfoDto> GetProjectOwnerInfoAsync(
        long projectId,
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        var teamNames = await dbContext.Teams
            .AsNoTracking()
            .Where(t => t.OrganizationId == organizationId)
            .Where(t => t.Projects.Any(tp => tp.ProjectId == projectId))
            .Select(t => t.Name)
            .ToListAsync(cancellationToken);

        // The owner is the first Admin member's user name. With no ordering, the chosen admin is
        // not fixed when there are several. HasOwner is false when there is no admin or the name
        // is null.
        var ownerName = await dbContext.OrganizationMembers
            .AsNoTracking()
            .Where(m => m.OrganizationId == organizationId && m.Role == MemberRole.Admin)
            .Join(dbContext.Users.AsNoTracking(), m => m.UserId, u => u.Id, (m, u) => u.Name)
            .FirstOrDefaultAsync(cancellationToken);

        return new ProjectOwnerInfoDto(
            HasOwner: ownerName != null,
            OwnerName: ownerName,
            HasTeam: teamNames.Count > 0,
            TeamNames: teamNames,
            // Identity holds no modification time of the project itself.
            LastModifiedAt: null);
    }

    public async Task<UsageType> GetUsageTypeAsync(
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        // Projecting into an anonymous object makes a missing or deleted organization yield null,
        // which throws NotFoundException instead of returning the enum's default value.
        var org = await dbContext.Organizations
            .AsNoTracking()
            .Where(o => o.Id == organizationId && !o.IsDeleted)
            .Select(o => new { o.UsageType })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException($"Organization {organizationId} not found");

        return org.UsageType;
    }

    /// <summary>
    /// Unlike the activated count, this checks neither organization deletion nor activation, and it
    /// keeps any configured query filters.
    /// </summary>
    public async Task<int> GetMemberCountAsync(
        long organizationId,
        CancellationToken cancellationToken = default)
        => await dbContext.OrganizationMembers
            .AsNoTracking()
            .CountAsync(m => m.OrganizationId == organizationId, cancellationToken);

    /// <summary>
    /// IgnoreQueryFilters turns off all global filters, so the conditions below are the whole test.
    /// The organization must not be deleted, the member must be active and ActivatedAt must be set.
    /// </summary>
    public async Task<int> GetActivatedMemberCountAsync(
        long organizationId,
        CancellationToken cancellationToken = default)
        => await dbContext.OrganizationMembers
            .IgnoreQueryFilters()
            .AsNoTracking()
            .CountAsync(
                m => m.OrganizationId == organizationId
                  && !m.Organization.IsDeleted
                  && m.IsActive
                  && m.ActivatedAt != null,
                cancellationToken);

    public async Task<int> GetTeamCountAsync(
        long organizationId,
        CancellationToken cancellationToken = default)
        => await dbContext.Teams
            .AsNoTracking()
            .CountAsync(t => t.OrganizationId == organizationId, cancellationToken);

    public async Task<bool> IsEmailVerifiedAsync(
        string email,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        var normalized = email.Trim().ToLowerInvariant();

        return await dbContext.Users
            .AsNoTracking()
            .Where(u => u.Email == normalized)
            .Select(u => u.EmailVerifiedAt != null)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
