/*
 * Applies a SCIM PATCH to one group in an organization found by slug: renames it, sets its
 * external id, or adds, removes or replaces its members. Each members operation turns the given
 * public ids into internal member ids, changes the loaded group, writes an audit entry for add and
 * remove, and then re-resolves and applies roles for the affected members. Role resolution reads
 * the patched group's membership from memory and every other group's membership from the database,
 * because the group's changes are saved only once, after all operations have run. The group is
 * then reloaded with member users and mapped to the response resource.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.Scim.PatchScimGroup;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

/// <summary>PATCH a SCIM group (add/remove/replace members; rename; set/clear external_id).
/// When membership changes, each affected member's roles are re-synced from the role
/// mappings of every SCIM group they belong to.</summary>
public class PatchScimGroupCommandHandler(
    IdentityDbContext dbContext,
    IScimBaseUrlProvider baseUrlProvider,
    ISecurityAuditService auditService,
    IGroupRoleMappingResolver roleResolver)
    : ICommandHandler<PatchScimGroupCommand, ScimGroupResource>
{
    /// <summary>
    /// Operations run in request order. Any invalid path or op throws before this method's
    /// SaveChangesAsync is reached.
    /// </summary>
    public async Task<ScimGroupResource> Handle(PatchScimGroupCommand request, CancellationToken cancellationToken)
    {
        var organization = await dbContext.Organizations
            .FirstOrDefaultAsync(o => o.Slug == request.OrganizationSlug && !o.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // Members are loaded because the membership methods and the role re-sync read this
        // collection. The organization id filter means a matching public id in another
        // organization is not found.
        var group = await dbContext.ScimGroups
            .Include(g => g.Members)
            .FirstOrDefaultAsync(g => g.OrganizationId == organization.Id &&
                                      g.PublicId == request.GroupPublicId &&
                                      !g.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("SCIM group not found.", "SCIM_GROUP_NOT_FOUND");

        // A null Operations list is treated as empty, so the group is only saved, audited and
        // returned.
        foreach (var op in request.Request.Operations ?? Array.Empty<ScimPatchOperation>())
        {
            // Matching ignores case, and the path is also trimmed, so " DisplayName" becomes
            // "displayname". A null op becomes "", which reaches the default case for members.
            var opName = (op.Op ?? "").ToLowerInvariant();
            var path = (op.Path ?? "").ToLowerInvariant().Trim();

            // The op name is not checked for this path, so any op with a non-blank value renames
            // the group.
            if (path == "displayname")
            {
                var name = op.Value?.ToString();
                // A null or whitespace value leaves the current name unchanged.
                if (!string.IsNullOrWhiteSpace(name)) group.Rename(name);
                continue;
            }

            if (path == "externalid")
            {
                // A null Value passes null to SetExternalId.
                group.SetExternalId(op.Value?.ToString());
                continue;
            }

            // An empty or missing path also ends up here and throws.
            if (path != "members")
                throw new ValidationException($"Unsupported patch path '{op.Path}'. Supported: members, displayName, externalId.",
                    "SCIM_PATCH_INVALID_PATH");

            // Entries that are not GUIDs, or that match no member of this organization, are
            // dropped without error, so resolvedIds can be shorter than the request.
            var memberIdsRaw = ExtractMemberPublicIds(op.Value);
            var resolvedIds = await ResolveMemberIdsAsync(memberIdsRaw, organization.Id, cancellationToken);

            switch (opName)
            {
                case "add":
                    foreach (var id in resolvedIds) group.AddMember(id);
                    // The logged count is the number of resolved ids, not the number sent.
                    await LogMemberChangeAsync(organization.Id, group.PublicId, "scim.group_member_added",
                        resolvedIds.Count, cancellationToken);
                    // Runs after the in-memory add, so the patched group's own name is included
                    // when each added member's roles are resolved.
                    await ApplyRoleMappingsAsync(resolvedIds, organization.Id, group, cancellationToken);
                    break;
                case "remove":
                    foreach (var id in resolvedIds) group.RemoveMember(id);
                    await LogMemberChangeAsync(organization.Id, group.PublicId, "scim.group_member_removed",
                        resolvedIds.Count, cancellationToken);
                    // The removed members are no longer in the patched set, so their roles are
                    // resolved without this group.
                    await ApplyRoleMappingsAsync(resolvedIds, organization.Id, group, cancellationToken);
                    break;
                case "replace":
                    // Every member before or after the replace — union of both sets.
                    var previousIds = group.Members.Select(m => m.OrganizationMemberId).ToList();
                    group.ReplaceMembers(resolvedIds);
                    var affected = previousIds.Union(resolvedIds).ToList();
                    await ApplyRoleMappingsAsync(affected, organization.Id, group, cancellationToken);
                    break;
                default:
                    throw new ValidationException($"Unsupported op '{op.Op}' on members.", "SCIM_PATCH_INVALID_OP");
            }
        }

        // One save covers every operation in the request.
        await dbContext.SaveChangesAsync(cancellationToken);

        await auditService.LogAsync("scim.group_updated", "success", "scim",
            organizationId: organization.Id, targetEntityType: "ScimGroup",
            targetEntityId: group.PublicId.ToString(), cancellationToken: cancellationToken);

        // Re-fetch members for the response.
        var refreshed = await dbContext.ScimGroups.Include(g => g.Members)
            .ThenInclude(m => m.OrganizationMember.User)
            .FirstAsync(g => g.Id == group.Id, cancellationToken);

        // Each member is mapped to a pair of its public id and its user's email.
        var members = refreshed.Members
            .Select(m => (m.OrganizationMember.PublicId, m.OrganizationMember.User.Email))
            .ToList();

        // The base URL is built from the organization slug.
        return ScimGroupMapper.ToResource(refreshed, members, baseUrlProvider.GetBaseUrl(organization.Slug));
    }

    /// <summary>
    /// Only a JsonElement is read. An array may hold objects with a "value" property or bare GUID
    /// strings, so [{"value":g1}, g2, 5] yields g1 and g2. A single object with "value" yields one
    /// id. Any other input yields an empty list.
    /// </summary>
    private static IReadOnlyList<Guid> ExtractMemberPublicIds(object value)
    {
        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Array)
            {
                var ids = new List<Guid>();
                foreach (var entry in element.EnumerateArray())
                {
                    if (entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("value", out var inner))
                    {
                        if (Guid.TryParse(inner.GetString(), out var guid)) ids.Add(guid);
                    }
                    else if (entry.ValueKind == JsonValueKind.String &&
                             Guid.TryParse(entry.GetString(), out var flat))
                    {
                        ids.Add(flat);
                    }
                }

                return ids;
            }

            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("value", out var single) &&
                Guid.TryParse(single.GetString(), out var one))
            {
                return [one];
            }
        }

        return Array.Empty<Guid>();
    }

    private async Task<List<long>> ResolveMemberIdsAsync(
        IReadOnlyList<Guid> publicIds,
        long organizationId,
        CancellationToken cancellationToken)
    {
        // Skips the query when there are no ids. Otherwise the query returns only ids in this
        // organization, in database order.
        if (publicIds.Count == 0) return new List<long>();

        return await dbContext.OrganizationMembers
            .Where(m => m.OrganizationId == organizationId && publicIds.Contains(m.PublicId))
            .Select(m => m.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>Idempotently re-applies role mappings for a set of members using the post-op
    /// membership of every SCIM group they belong to. Each member's roles are resolved from
    /// the display names of all their groups and applied with the SCIM source.</summary>
    private async Task ApplyRoleMappingsAsync(
        IReadOnlyList<long> memberIds,
        long organizationId,
        ScimGroup patchedGroup,
        CancellationToken cancellationToken)
    {
        // Nothing to resolve when no member ids were found.
        if (memberIds.Count == 0) return;

        // Membership of every other live group in the organization.
        var groupRows = await dbContext.ScimGroups
            .Where(g => g.OrganizationId == organizationId && g.Id != patchedGroup.Id && !g.IsDeleted)
            .Select(g => new { g.DisplayName, MemberIds = g.Members.Select(m => m.OrganizationMemberId).ToList() })
            .ToListAsync(cancellationToken);

        // OrganizationMember.Id == OrganizationMemberId; resolve the user-bearing rows once.
        var users = await dbContext.OrganizationMembers
            .Where(m => m.OrganizationId == organizationId && memberIds.Contains(m.Id))
            .ToDictionaryAsync(m => m.Id, cancellationToken);

        // Use the patched group for this group's own post-patch membership (its changes are
        // not saved to the database yet).
        var patchedMemberSet = patchedGroup.Members.Select(m => m.OrganizationMemberId).ToHashSet();

        var resolutionCache = new Dictionary<string, Qualetro.Modules.Identity.Domain.Entities.ScimGroupRoleMapping>();

        foreach (var memberId in memberIds)
        {
            // An id with no member row in this organization is skipped.
            if (!users.TryGetValue(memberId, out var member)) continue; // orphaned row: best effort

            // Display names of the other groups the member is in, plus the patched group's
            // own display name when the member is still part of it.
            var displayNames = groupRows
                .Where(g => g.MemberIds.Contains(memberId))
                .Select(g => g.DisplayName)
                .ToList();

            // The group's name is added from its in-memory state, because the database still holds
            // its membership from before the patch.
            if (patchedMemberSet.Contains(memberId))
                displayNames.Add(patchedGroup.DisplayName);

            // Cache key ignores order.
            var key = string.Join("\u0001", displayNames.OrderBy(x => x, StringComparer.Ordinal));

            if (!resolutionCache.TryGetValue(key, out var mapping))
            {
                // A member in no group at all resolves with an empty name list under the empty
                // key.
                mapping = await roleResolver.ResolveAsync(organizationId, displayNames, cancellationToken);
                resolutionCache[key] = mapping;
            }

            // This is called for each member, even when the mapping came from the cache.
            await roleResolver.ApplyAsync(member, mapping, null, ApplySource.Scim, 0, cancellationToken);
        }
    }

    /// <summary>
    /// Writes one audit entry for a member add or remove on the group, with the affected count
    /// stored as "count=N" in details.
    /// </summary>
    private async Task LogMemberChangeAsync(
        long organizationId,
        Guid groupPublicId,
        string eventType,
        int count,
        CancellationToken cancellationToken)
    {
        await auditService.LogAsync(eventType, "success", "scim",
            organizationId: organizationId, targetEntityType: "ScimGroup",
            targetEntityId: groupPublicId.ToString(),
            details: $"count={count}",
            cancellationToken: cancellationToken);
    }
}
