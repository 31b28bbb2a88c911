/*
 * Chooses which external-group role mapping applies to an organization member and applies it,
 * falling back to a given custom role or demoting an Owner when no mapping matches. ResolveAsync
 * loads all of an organization's mappings with their role and team, then picks the best match in
 * memory against the normalized group names. ApplyAsync assigns the role, adds a team membership
 * when the mapping names a team, and writes a security audit entry only when the role or custom
 * role really changed. New team memberships are only added to the context and not saved here, so
 * the caller has to save changes.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

public class GroupRoleMappingResolver : IGroupRoleMappingResolver
{
    private readonly IdentityDbContext _dbContext;
    private readonly ISecurityAuditService _auditService;

    public GroupRoleMappingResolver(IdentityDbContext dbContext, ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _auditService = auditService;
    }

    public async Task<ScimGroupRoleMapping?> ResolveAsync(long organizationId, IReadOnlyCollection<string> externalGroupNames, CancellationToken cancellationToken)
    {
        // Returns null for a non-positive organization id or an empty or null name list; a request
        // with no matching mapping also ends in null.
        if (organizationId <= 0 || externalGroupNames == null || externalGroupNames.Count == 0)
            return null;

        // Names are trimmed and lowercased, so " Admins " and "admins" become one entry; blank
        // names are dropped.
        var normalized = externalGroupNames
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => g.Trim().ToLowerInvariant())
            .ToHashSet();

        // If every name was blank, there is nothing to match, so the database query is skipped.
        if (normalized.Count == 0)
            return null;

        var mappings = await _dbContext.ScimGroupRoleMappings
            .Where(m => m.OrganizationId == organizationId)
            .Include(m => m.CustomRole)
            .Include(m => m.Team)
            .ToListAsync(cancellationToken);

        // Stored names are lowercased but not trimmed before comparing. The highest Priority wins,
        // so a mapping with 10 beats one with 5; on equal priority the lower Id wins.
        return mappings
            .Where(m => normalized.Contains(m.ExternalGroupName.ToLowerInvariant()))
            .OrderByDescending(m => m.Priority)
            .ThenBy(m => m.Id)
            .FirstOrDefault();
    }

    public async Task ApplyAsync(OrganizationMember member, ScimGroupRoleMapping? mapping, long? fallbackCustomRoleId, ApplySource source, long actorUserId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(member);

        var beforeRole = member.Role;
        var beforeCustomRoleId = member.CustomRoleId;

        string? matchedGroup = null;
        int? matchedPriority = null;
        bool fallbackUsed = false;

        if (mapping != null)
        {
            member.AssignCustomRole(mapping.CustomRoleId);
            matchedGroup = mapping.ExternalGroupName;
            matchedPriority = mapping.Priority;

            if (mapping.TeamId.HasValue)
            {
                await EnsureTeamMembershipAsync(mapping.TeamId.Value, member.UserId, cancellationToken);
            }
        }
        else if (fallbackCustomRoleId.HasValue)
        {
            member.AssignCustomRole(fallbackCustomRoleId.Value);
            fallbackUsed = true;
        }
        else
        {
            // No mapping and no fallback role: demote an Owner to Member (defensive).
            if (member.Role == MemberRole.Owner)
            {
                member.ChangeRole(MemberRole.Member);
            }
            // The audit records this branch as a fallback even though no fallback role was given.
            fallbackUsed = true;
        }

        // 角色或 CustomRole 沒有實質變動時不寫審計，避免重複登入產生雜訊
        if (beforeRole == member.Role && beforeCustomRoleId == member.CustomRoleId)
            return;

        var beforeRoleLabel = beforeRole.ToString();
        var afterRoleLabel = member.Role.ToString();

        // The audit stores public ids rather than internal ids; either one is null when there is
        // no custom role or the role row is not found.
        var beforeCustomRolePublicId = await ResolveCustomRolePublicIdAsync(beforeCustomRoleId, cancellationToken);
        var afterCustomRolePublicId = await ResolveCustomRolePublicIdAsync(member.CustomRoleId, cancellationToken);

        var changesJson = System.Text.Json.JsonSerializer.Serialize(new
        {
            before = new { role = beforeRoleLabel, customRolePublicId = beforeCustomRolePublicId },
            after = new { role = afterRoleLabel, customRolePublicId = afterCustomRolePublicId },
            matchedGroup,
            matchedPriority,
            fallbackUsed
        });

        var action = source == ApplySource.Sso ? "user.role_changed_via_sso" : "user.role_changed_via_scim";
        // The actor is a positive user id as text, otherwise "sso" or "scim" depending on the
        // source.
        var actor = actorUserId > 0 ? actorUserId.ToString() : (source == ApplySource.Sso ? "sso" : "scim");

        await _auditService.LogAsync(
            action,
            "success",
            actor,
            null,
            null,
            null,
            member.OrganizationId,
            member.UserId,
            "OrganizationMember",
            member.PublicId.ToString(),
            changesJson,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Adds a membership only when none exists for this team and user, and records the user as its
    /// creator.
    /// </summary>
    private async Task EnsureTeamMembershipAsync(long teamId, long userId, CancellationToken cancellationToken)
    {
        var exists = await _dbContext.TeamMembers
            .AnyAsync(tm => tm.TeamId == teamId && tm.UserId == userId, cancellationToken);

        if (exists)
            return;

        var teamMember = TeamMember.Create(teamId, userId);
        teamMember.SetCreated(userId);
        _dbContext.TeamMembers.Add(teamMember);
    }

    private async Task<Guid?> ResolveCustomRolePublicIdAsync(long? customRoleId, CancellationToken cancellationToken)
    {
        if (!customRoleId.HasValue) return null;
        return await _dbContext.CustomRoles
            .Where(r => r.Id == customRoleId.Value)
            .Select(r => (Guid?)r.PublicId)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
