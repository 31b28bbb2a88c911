/*
 * Publishes one spec-draft-changed lifecycle event per endpoint that uses a schema, when that
 * schema is modified in a breaking way or removed. Both public methods route through FanOutAsync,
 * which gets the affected endpoints from ResolveReferencingEndpointsAsync and publishes through
 * MediatR. Endpoints are found from request bodies, responses and parameters that point at the
 * schema, then reloaded with their path and HTTP method.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class SchemaDraftChangeNotifier(
    ApiDesignDbContext dbContext,
    IPublisher publisher)
{
    private readonly ApiDesignDbContext _dbContext = dbContext;
    private readonly IPublisher _publisher = publisher;

    public async Task NotifySchemaModifiedAsync(
        SchemaChangeContext ctx,
        string? oldJsonSchema,
        string? newJsonSchema,
        CancellationToken cancellationToken)
    {
        // Reuse breaking-change classification so only breaking schema-property
        // changes are announced; non-breaking modifications produce no notifications.
        var propertyChanges = SchemaPropertyDiffer.CompareSchemaProperties(oldJsonSchema, newJsonSchema);
        var enumChanges = SchemaPropertyDiffer.CompareEnumValues(oldJsonSchema, newJsonSchema);
        // The classifier's summary is reused as the event text, prefixed with the schema name.
        var (isBreaking, summary) = DraftChangeClassifier.ClassifySchemaPropertyChanges(propertyChanges, enumChanges);
        if (!isBreaking)
        {
            return;
        }

        await FanOutAsync(ctx, "schema-changed", $"{ctx.SchemaName}: {summary}", cancellationToken);
    }

    /// <summary>
    /// Removal skips the diff entirely, so every referencing endpoint is notified regardless of
    /// what the schema contained.
    /// </summary>
    public async Task NotifySchemaRemovedAsync(SchemaChangeContext ctx, CancellationToken cancellationToken)
    {
        await FanOutAsync(
            ctx,
            "schema-removed",
            $"Schema '{ctx.SchemaName}' was removed.",
            cancellationToken);
    }

    private async Task FanOutAsync(
        SchemaChangeContext ctx,
        string changeKind,
        string description,
        CancellationToken cancellationToken)
    {
        // Events are published one at a time, each awaited before the next; an empty endpoint list
        // publishes nothing.
        var endpoints = await ResolveReferencingEndpointsAsync(ctx, cancellationToken);
        foreach (var endpoint in endpoints)
        {
            // The method enum's name is upper-cased for the payload, so a member named Post would
            // be sent as "POST".
            await _publisher.Publish(
                ApiDesignLifecycleEvent.SpecDraftChanged(
                    ctx.OrganizationId, ctx.ProjectId,
                    ctx.ActorUserId, ctx.ActorUserName,
                    ctx.SpecPublicId, ctx.SpecName, ctx.SpecId, ctx.SpecVersionId,
                    endpoint.Id,
                    changeKind, false, description,
                    endpoint.Path, endpoint.Method.ToString().ToUpperInvariant()),
                cancellationToken);
        }
    }

    /// <summary>
    /// Projection holding only the endpoint fields the event payload needs.
    /// </summary>
    private sealed record EndpointRef(long Id, string Path, HttpMethodType Method);

    /// <summary>
    /// Walks request body, response, and parameter tables and returns the endpoints of this
    /// spec version that reference the schema, either by <c>SchemaId</c> or (for request bodies
    /// and responses) by a <c>SchemaJson</c> containing a <c>$ref</c> matching
    /// <see cref="SchemaChangeContext.SchemaRefPath"/>.
    /// </summary>
    private async Task<List<EndpointRef>> ResolveReferencingEndpointsAsync(
        SchemaChangeContext ctx,
        CancellationToken cancellationToken)
    {
        // The first key always supplies the search text; a second key, when present, adds an
        // alternate text also matched in request bodies and responses.
        var refKeys = SchemaRefKeys.For(ctx.SchemaName, ctx.SchemaRefPath);
        var targetRef = SchemaRefKeys.Needle(refKeys[0]);
        var altTargetRef = refKeys.Count > 1 ? SchemaRefKeys.Needle(refKeys[1]) : null;

        // These three queries are only composed here and run together at the ToListAsync below;
        // Contains becomes a substring match on the stored JSON in the database.
        var rbMatches = _dbContext.EndpointRequestBodies
            .Where(rb => !rb.IsDeleted
                      && (rb.SchemaId == ctx.SchemaId
                          || (rb.SchemaJson != null
                              && rb.SchemaJson != ""
                              && (rb.SchemaJson.Contains(targetRef)
                                  || (altTargetRef != null && rb.SchemaJson.Contains(altTargetRef))))))
            .Select(rb => rb.EndpointId);

        var responseMatches = _dbContext.EndpointResponses
            .Where(r => !r.IsDeleted
                     && (r.SchemaId == ctx.SchemaId
                         || (r.SchemaJson != null
                             && r.SchemaJson != ""
                             && (r.SchemaJson.Contains(targetRef)
                                 || (altTargetRef != null && r.SchemaJson.Contains(altTargetRef))))))
            .Select(r => r.EndpointId);

        // Parameters have no inline JSON check, so they match by schema id only.
        var paramMatches = _dbContext.EndpointParameters
            .Where(p => !p.IsDeleted && p.SchemaId == ctx.SchemaId)
            .Select(p => p.EndpointId);

        // Concatenating and de-duplicating yields one database round trip, and an endpoint
        // referenced from several tables (say both its body and a response) appears once and gets
        // a single event. These ids are not yet limited to this spec version.
        var unioned = await rbMatches.Concat(responseMatches).Concat(paramMatches).Distinct().ToListAsync(cancellationToken);
        // Returning early avoids the second query when nothing references the schema.
        if (unioned.Count == 0)
        {
            // Endpoint ids found above are filtered here to the current specification and version
            // and to non-deleted endpoints, so matches from other specs drop out.
            return new List<EndpointRef>();
        }

        // Reload endpoints (not tracked) for the emit loop — the event payload needs Path + Method.
        return await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == ctx.SpecId
                     && e.SpecVersionId == ctx.SpecVersionId
                     && !e.IsDeleted
                     && unioned.Contains(e.Id))
            .Select(e => new EndpointRef(e.Id, e.Path, e.Method))
            .ToListAsync(cancellationToken);
    }
}
