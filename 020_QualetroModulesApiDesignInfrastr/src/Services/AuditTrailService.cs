/*
 * Writes audit entries for API design changes and stamps each with an actor type and API key name
 * taken from the current user. The single-entry and batch paths share ResolveActor and handle
 * failure the same way. They log the error and detach any entries still in the Added state, so a
 * later SaveChangesAsync on the same context does not try to insert them again. The caller never
 * sees an audit failure as an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Persists audit trail entries for API Design entities. Derives the
/// authentication class from the injected <see cref="ICurrentUserService"/> so
/// change history records whether a change was made by a person, an API key
/// or an MCP tool call.
/// </summary>
public class AuditTrailService(
    ApiDesignDbContext dbContext,
    ILogger<AuditTrailService> logger,
    ICurrentUserService currentUser) : IAuditTrailService
{
    /// <summary>Resolves the authentication class and API key label for the audit stamp.</summary>
    private (AuditActorType? Type, string? ApiKeyName) ResolveActor()
    {
        // With neither a user nor an API key authenticated, the entry gets no actor type and no
        // key name.
        if (!currentUser.IsAuthenticated && !currentUser.IsApiKeyAuthenticated)
            return (null, null);
        // MCP is checked before the API key. An MCP request that came in with an API key is
        // therefore recorded as Mcp, along with its key name.
        if (currentUser.IsMcpRequest)
            return (AuditActorType.Mcp, currentUser.ApiKeyName);
        if (currentUser.IsApiKeyAuthenticated)
            return (AuditActorType.ApiKey, currentUser.ApiKeyName);
        // A person's sign-in carries no API key name.
        return (AuditActorType.User, null);
    }

    public async Task LogAsync(
        long organizationId, long apiSpecificationId, string entityType,
        Guid entityPublicId, string action, long actorUserId,
        string? actorUserName = null, string? changedFields = null,
        string? details = null,
        CancellationToken cancellationToken = default)
    {
        // Declared outside the try so the catch can detach it. It is still null if ResolveActor or
        // Create threw.
        ApiDesignAuditEntry? entry = null;
        try
        {
            var (actorType, actorApiKeyName) = ResolveActor();
            entry = ApiDesignAuditEntry.Create(
                organizationId, apiSpecificationId, entityType, entityPublicId,
                action, actorUserId, actorUserName, changedFields, details,
                actorType, actorApiKeyName);
            dbContext.ApiDesignAuditEntries.Add(entry);
            await dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "Failed to create audit entry: {EntityType} {Action} on spec {SpecId}",
                entityType, action, apiSpecificationId);

            // Detaching only from Added leaves other tracked changes in the context alone.
            if (entry is not null && dbContext.Entry(entry).State == EntityState.Added)
            {
                dbContext.Entry(entry).State = EntityState.Detached;
            }
        }
    }

    public async Task LogRangeAsync(
        IReadOnlyCollection<AuditTrailEntryRequest> entries,
        CancellationToken cancellationToken = default)
    {
        // The early return also keeps the catch block's First() from being called on an empty
        // collection.
        if (entries.Count == 0) return;

        List<ApiDesignAuditEntry>? created = null;
        try
        {
            var (actorType, actorApiKeyName) = ResolveActor();
            // The actor is resolved once and applied to every entry. ToList materialises the list
            // before AddRange, so the catch can see what was added.
            created = entries.Select(e =>
                ApiDesignAuditEntry.Create(
                    e.OrganizationId, e.ApiSpecificationId, e.EntityType,
                    e.EntityPublicId, e.Action, e.ActorUserId, e.ActorUserName,
                    e.ChangedFields, e.Details, actorType, actorApiKeyName)).ToList();
            dbContext.ApiDesignAuditEntries.AddRange(created);
            await dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Only the first request's spec id is logged, even when the batch spans several specs.
            logger.LogError(ex, "Failed to create {Count} audit entries on spec {SpecId}",
                entries.Count, entries.First().ApiSpecificationId);

            // created is null when the failure came before the list was built, so nothing needs
            // detaching.
            foreach (var pending in created ?? [])
            {
                if (dbContext.Entry(pending).State == EntityState.Added)
                {
                    dbContext.Entry(pending).State = EntityState.Detached;
                }
            }
        }
    }
}
