/*
 * Links inline JSON schemas on one specification's request bodies and responses to the
 * specification's stored schemas. The handler finds the specification inside the requested project
 * and loads its unversioned, non-deleted schemas. Each unlinked body or response is passed to the
 * matching service with the requested minimum similarity. A match is reported and, unless this is
 * a dry run, applied and tallied per endpoint; anything else is listed as unmatched with a short
 * preview. Real runs then save and write one audit entry per touched endpoint before the counts
 * are returned.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.MigrateSchemaLinks;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class MigrateSchemaLinksCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, ISchemaMatchingService matchingService, ICurrentUserService currentUser, IAuditTrailService auditTrail)
    : ICommandHandler<MigrateSchemaLinksCommand, MigrationReportDto>
{
    public async Task<MigrationReportDto> Handle(MigrateSchemaLinksCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        // A specification that exists but belongs to another project is treated the same as a
        // missing one and raises SPEC_NOT_FOUND.
        var spec = await dbContext.ApiSpecifications.FirstOrDefaultAsync(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId, cancellationToken) ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Only working-copy schemas (no SpecVersionId) are candidates, matching the working-copy
        // endpoints queried below.
        var schemas = await dbContext.Schemas
            .Where(s => s.ApiSpecificationId == spec.Id && s.SpecVersionId == null && !s.IsDeleted)
            .ToListAsync(cancellationToken);

        // With no candidate schemas nothing can match, so an empty report is returned before any
        // endpoint query runs, still echoing the DryRun flag.
        if (schemas.Count == 0)
            return new MigrationReportDto(0, 0, 0, [], [], [], [], request.DryRun);

        var linkedRequestBodies = new List<LinkedItemDto>();
        var linkedResponses = new List<LinkedItemDto>();
        var linkedParameters = new List<LinkedItemDto>();
        var unmatched = new List<UnmatchedItemDto>();
        // Keyed by endpoint PublicId, so links on one endpoint's bodies and responses add up into
        // a single audit entry.
        var auditByEndpoint = new Dictionary<Guid, EndpointLinkAudit>();

        var bodies = await dbContext.EndpointRequestBodies
            .Join(dbContext.Endpoints, rb => rb.EndpointId, ep => ep.Id, (rb, ep) => new { rb, ep })
            .Where(x => !x.rb.IsDeleted && !x.ep.IsDeleted && x.ep.ApiSpecificationId == spec.Id && x.ep.SpecVersionId == null && x.rb.SchemaId == null && x.rb.SchemaJson != null)
            .ToListAsync(cancellationToken);

        foreach (var item in bodies)
        {
            var match = matchingService.FindBestMatch(item.rb.SchemaJson, schemas, request.MinimumSimilarity);
            if (match is not null)
            {
                // A dry run leaves the entity and the audit tally untouched but still reports the
                // match, so its report previews what a real run would link.
                if (!request.DryRun)
                {
                    item.rb.LinkSchema(match.MatchedSchema.Id);
                    GetAudit(auditByEndpoint, item.ep).LinkedRequestBodies++;
                }

                linkedRequestBodies.Add(new LinkedItemDto(item.ep.PublicId, item.ep.Path, item.ep.Method.ToString(), match.MatchedSchema.Name, match.SimilarityScore));
                continue;
            }

            // The null-forgiving operator holds because the query filtered out null SchemaJson;
            // request bodies carry no status code.
            unmatched.Add(new UnmatchedItemDto(item.ep.PublicId, item.ep.Path, item.ep.Method.ToString(), "requestBody", null, TruncatePreview(item.rb.SchemaJson!)));
        }

        var responses = await dbContext.EndpointResponses
            .Join(dbContext.Endpoints, r => r.EndpointId, ep => ep.Id, (r, ep) => new { r, ep })
            .Where(x => !x.r.IsDeleted && !x.ep.IsDeleted && x.ep.ApiSpecificationId == spec.Id && x.ep.SpecVersionId == null && x.r.SchemaId == null && x.r.SchemaJson != null)
            .ToListAsync(cancellationToken);

        foreach (var item in responses)
        {
            var match = matchingService.FindBestMatch(item.r.SchemaJson, schemas, request.MinimumSimilarity);
            if (match is not null)
            {
                if (!request.DryRun)
                {
                    item.r.LinkSchema(match.MatchedSchema.Id);
                    GetAudit(auditByEndpoint, item.ep).LinkedResponses++;
                }

                linkedResponses.Add(new LinkedItemDto(item.ep.PublicId, item.ep.Path, item.ep.Method.ToString(), match.MatchedSchema.Name, match.SimilarityScore));
                continue;
            }

            // Responses are reported with their status code so several responses on one endpoint
            // can be told apart.
            unmatched.Add(new UnmatchedItemDto(item.ep.PublicId, item.ep.Path, item.ep.Method.ToString(), "response", item.r.StatusCode, TruncatePreview(item.r.SchemaJson!)));
        }

        var parameters = await dbContext.EndpointParameters
            .Join(dbContext.Endpoints, p => p.EndpointId, ep => ep.Id, (p, ep) => new { p, ep })
            .Where(x => !x.p.IsDeleted && !x.ep.IsDeleted && x.ep.ApiSpecificationId == spec.Id && x.ep.SpecVersionId == null && x.p.SchemaId == null)
            .ToListAsync(cancellationToken);

        // Changes made through LinkSchema are persisted here in one save; the audit is written
        // only after that save completes.
        if (!request.DryRun)
        {
            await dbContext.SaveChangesAsync(cancellationToken);

            if (auditByEndpoint.Count > 0)
            {
                // Falls back to the email when the current user has no name.
                var actorName = currentUser.Name ?? currentUser.Email;
                await auditTrail.LogRangeAsync(auditByEndpoint.Select(kvp => new AuditTrailEntryRequest(
                    request.OrganizationId,
                    spec.Id,
                    nameof(Endpoint),
                    kvp.Key,
                    "schema-links.migrated",
                    request.InitiatorUserId,
                    actorName,
                    null,
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        kvp.Value.Method,
                        kvp.Value.Path,
                        kvp.Value.LinkedRequestBodies,
                        kvp.Value.LinkedResponses
                    })
                )).ToList(), cancellationToken);
            }
        }

        // For example, 3 bodies and 2 responses linked with 4 unmatched gives 5 linked out of 9
        // processed.
        var total = linkedRequestBodies.Count + linkedResponses.Count + linkedParameters.Count;
        return new MigrationReportDto(total + unmatched.Count, total, unmatched.Count, linkedRequestBodies, linkedResponses, linkedParameters, unmatched, request.DryRun);
    }

    /// <summary>
    /// Per-endpoint tally serialized into the audit entry's JSON payload.
    /// </summary>
    private sealed class EndpointLinkAudit
    {
        public required string Method { get; init; }
        public required string Path { get; init; }
        public int LinkedRequestBodies { get; set; }
        public int LinkedResponses { get; set; }
    }

    /// <summary>
    /// Creates the entry on an endpoint's first link and returns the same instance afterwards, so
    /// callers can increment counters in place.
    /// </summary>
    private static EndpointLinkAudit GetAudit(Dictionary<Guid, EndpointLinkAudit> map, Endpoint endpoint)
    {
        if (!map.TryGetValue(endpoint.PublicId, out var audit))
        {
            audit = new EndpointLinkAudit { Method = endpoint.Method.ToString(), Path = endpoint.Path };
            map[endpoint.PublicId] = audit;
        }

        return audit;
    }

    /// <summary>
    /// A 150-character string becomes its first 100 characters plus "...", 103 in all; null or
    /// empty input yields null.
    /// </summary>
    private static string? TruncatePreview(string? json, int maxLength = 100)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        return json.Length <= maxLength ? json : json[..maxLength] + "...";
    }
}
