/*
 * Turns stored security audit rows into DTOs and replaces numeric actor and target user ids with
 * readable user data. ToDtosAsync first gathers every user id it can find in the rows. It then
 * loads those users in one no-tracking query and maps each row against that in-memory lookup, so
 * the database is queried at most once per call whatever the row count.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetSecurityAuditLogs;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

internal static class SecurityAuditLogProjector
{
    private const string UnknownActor = "unknown";

    public static async Task<List<SecurityAuditLogDto>> ToDtosAsync(
        this List<SecurityAuditLogRow> rows,
        IdentityDbContext dbContext,
        CancellationToken cancellationToken)
    {
        // An actor counts as a user id only when its text parses as a long. For example, a row
        // with Actor "42" and TargetUserId 7 plus a row with Actor "system" and no target give the
        // list {42, 7}, with duplicates removed.
        var userIds = rows
            .SelectMany(r => new long?[] { long.TryParse(r.Actor, out var a) ? a : null, r.TargetUserId })
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
        // An empty id list skips the query and yields an empty lookup.
        var usersById = userIds.Count == 0
            ? new Dictionary<long, (long Id, string? Email, Guid PublicId)>()
            : await dbContext.Users
                .AsNoTracking()
                .Where(u => userIds.Contains(u.Id))
                .Select(u => new { u.Id, u.Email, u.PublicId })
                .ToDictionaryAsync(u => u.Id, u => (u.Id, u.Email, u.PublicId), cancellationToken);

        return rows.Select(r =>
        {
            var actor = r.Actor;
            // A numeric actor becomes the user's email, else the user's public id, else "unknown"
            // when no user matched; a non-numeric actor passes through unchanged.
            if (long.TryParse(r.Actor, out var actorId))
                actor = usersById.TryGetValue(actorId, out var u) ? u.Email ?? u.PublicId.ToString() : UnknownActor;

            // A target id with no matching user gives a null target public id rather than an
            // error.
            Guid? targetPublicId = r.TargetUserId.HasValue && usersById.TryGetValue(r.TargetUserId.Value, out var targetUser)
                ? targetUser.PublicId
                : null;

            // An email stored on the row wins; only when it is null is the looked-up user's email
            // used, and that may itself be null.
            var actorEmail = r.ActorEmail;
            if (actorEmail is null && long.TryParse(r.Actor, out var actorId2)
                && usersById.TryGetValue(actorId2, out var actorUser))
                actorEmail = actorUser.Email;

            return new SecurityAuditLogDto(
                r.PublicId, r.EventType, r.Action, actor, actorEmail,
                r.ActorIpAddress, r.UserAgent, targetPublicId,
                r.TargetEntityType, r.TargetEntityId, r.Details, r.FailureReason, r.CreatedAt);
        }).ToList();
    }
}
