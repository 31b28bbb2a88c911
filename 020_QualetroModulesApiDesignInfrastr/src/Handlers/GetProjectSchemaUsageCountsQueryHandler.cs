using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectSchemaUsageCounts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Counts, per schema, how often it is referenced across the project's latest spec versions.
/// Direct usage is one grouped COUNT per referencing table (grouped server-side, only counts cross
/// the wire); references inside stored JSON are found by a regex scan of their $ref tokens.
/// Returns [SchemaPublicId → Usages] for every schema used at least once.
/// </summary>
public partial class GetProjectSchemaUsageCountsQueryHandler
    : IQueryHandler<GetProjectSchemaUsageCountsQuery, SchemaUsageCountsDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetProjectSchemaUsageCountsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SchemaUsageCountsDto> Handle(GetProjectSchemaUsageCountsQuery request, CancellationToken cancellationToken)
    {
        var projectIntId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Same scope as the overview: the project's specs and their latest versions.
        var scope = await ProjectComponentsOverview.ResolveAsync(_dbContext, projectIntId, cancellationToken);
        // With no resolvable scope there are no specs to search, so the result is an empty map
        // rather than an error.
        if (scope == null)
            return new SchemaUsageCountsDto(new Dictionary<Guid, int>());

        var specIds = scope.SpecIds;
        var latestVersionIds = scope.LatestVersionIds;

        // Endpoint ids in the project's latest spec versions; request bodies, responses and
        // parameters are counted on exactly this set.
        var endpointIds = _dbContext.Endpoints.AsNoTracking()
            .Where(e => specIds.Contains(e.ApiSpecificationId)
                        && e.SpecVersionId.HasValue
                        && latestVersionIds.Contains(e.SpecVersionId.Value))
            .Select(e => e.Id);

        // JsonSchema is loaded for the first JSON pass. Name and ApiSpecificationId are used to
        // resolve $ref names within the same spec.
        var schemas = await _dbContext.Schemas.AsNoTracking()
            .Where(s => specIds.Contains(s.ApiSpecificationId)
                        && s.SpecVersionId.HasValue
                        && latestVersionIds.Contains(s.SpecVersionId.Value))
            .Select(s => new { s.Id, s.PublicId, s.Name, s.ApiSpecificationId, s.JsonSchema })
            .ToListAsync(cancellationToken);

        // With no schemas in scope nothing can be counted, so the six COUNT queries and the JSON
        // load are skipped.
        if (schemas.Count == 0)
        {
            return new SchemaUsageCountsDto(new Dictionary<Guid, int>());
        }

        // Direct usage: one grouped COUNT per table (server GROUP BY). SchemaId is nullable.
        var reqBodyCounts = await _dbContext.EndpointRequestBodies.AsNoTracking()
            .Where(rb => rb.SchemaId.HasValue && !rb.IsDeleted && endpointIds.Contains(rb.EndpointId))
            .GroupBy(rb => rb.SchemaId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        // Same filter as the request bodies: deleted rows and rows without a SchemaId are
        // excluded, and only endpoints in endpointIds count.
        var respCounts = await _dbContext.EndpointResponses.AsNoTracking()
            .Where(r => r.SchemaId.HasValue && !r.IsDeleted && endpointIds.Contains(r.EndpointId))
            .GroupBy(r => r.SchemaId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        var paramCounts = await _dbContext.EndpointParameters.AsNoTracking()
            .Where(p => p.SchemaId.HasValue && !p.IsDeleted && endpointIds.Contains(p.EndpointId))
            .GroupBy(p => p.SchemaId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        // Components belong to a spec version directly rather than to an endpoint, so they are
        // filtered by spec and latest version instead of by endpointIds.
        var requestBodyComponentCounts = await _dbContext.RequestBodyComponents.AsNoTracking()
            .Where(c => c.SchemaId.HasValue && !c.IsDeleted
                        && specIds.Contains(c.ApiSpecificationId)
                        && c.SpecVersionId.HasValue
                        && latestVersionIds.Contains(c.SpecVersionId.Value))
            .GroupBy(c => c.SchemaId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        var responseComponentCounts = await _dbContext.ResponseComponents.AsNoTracking()
            .Where(c => c.SchemaId.HasValue && !c.IsDeleted
                        && specIds.Contains(c.ApiSpecificationId)
                        && c.SpecVersionId.HasValue
                        && latestVersionIds.Contains(c.SpecVersionId.Value))
            .GroupBy(c => c.SchemaId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        var paramComponentCounts = await _dbContext.ParameterComponents.AsNoTracking()
            .Where(c => c.SchemaId.HasValue && !c.IsDeleted
                        && specIds.Contains(c.ApiSpecificationId)
                        && c.SpecVersionId.HasValue
                        && latestVersionIds.Contains(c.SpecVersionId.Value))
            .GroupBy(c => c.SchemaId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        // Inline JSON of bodies and components whose $ref tokens are scanned below.
        var inlineJsons = await LoadInlineSchemaJsonsAsync(specIds, latestVersionIds, cancellationToken);

        // Maps each spec to its schema names, with the name lookup ignoring case. When two schemas
        // in one spec differ only by case, every reference goes to the first one listed and the
        // others get no JSON-based count.
        var idByNamePerSpec = schemas
            .GroupBy(s => s.ApiSpecificationId)
            .ToDictionary(
                specGroup => specGroup.Key,
                specGroup => specGroup.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase));

        // Keyed by internal schema id, the same key as the direct counts, so the two can be summed
        // in the merge.
        var jsonRefCounts = new Dictionary<long, int>();

        void CountJson(long specId, string json, long? excludeSelfId = null)
        {
            // JSON from a spec that has no schemas in scope cannot resolve any reference, so it is
            // skipped before the regex runs.
            if (!idByNamePerSpec.TryGetValue(specId, out var schemaIdByName))
                return;

            // Every match counts, so one JSON blob that references the same schema three times
            // adds 3 to that schema, not 1.
            foreach (Match match in SchemaRefPattern().Matches(json))
            {
                var name = match.Groups[1].Value;
                // Names are matched case-insensitively within the scanned JSON's own spec, so a
                // ref to "pet" counts for a schema named "Pet" in that spec only. A name with no
                // schema in the latest versions is dropped silently.
                if (schemaIdByName.TryGetValue(name, out var referencedId)
                    && referencedId != excludeSelfId)
                {
                    // GetValueOrDefault returns 0 for a schema seen for the first time, so the
                    // first match stores 1.
                    jsonRefCounts[referencedId] = jsonRefCounts.GetValueOrDefault(referencedId) + 1;
                }
            }
        }

        // Pass 1 over the schemas' own JSON; a schema's reference to itself is not counted.
        foreach (var s in schemas)
        {
            if (string.IsNullOrEmpty(s.JsonSchema))
                continue;
            // Passing the schema's own id keeps a recursive schema from counting itself. A
            // reference to a different schema in the same spec still counts.
            CountJson(s.ApiSpecificationId, s.JsonSchema, excludeSelfId: s.Id);
        }

        // Pass 2 over the inline body and component JSON.
        foreach (var s in inlineJsons)
        {
            // No id is excluded here, because body and component JSON is not a schema and cannot
            // refer to itself.
            CountJson(s.ApiSpecificationId, s.SchemaJson);
        }

        // Merge direct + json counts, non-zero only.
        var result = new Dictionary<Guid, int>();
        foreach (var s in schemas)
        {
            // Each source counts separately, so a schema used as an endpoint's response SchemaId
            // and also referenced inside that response's JSON counts twice.
            var total = reqBodyCounts.GetValueOrDefault(s.Id)
                      + respCounts.GetValueOrDefault(s.Id)
                      + paramCounts.GetValueOrDefault(s.Id)
                      + requestBodyComponentCounts.GetValueOrDefault(s.Id)
                      + responseComponentCounts.GetValueOrDefault(s.Id)
                      + paramComponentCounts.GetValueOrDefault(s.Id)
                      + jsonRefCounts.GetValueOrDefault(s.Id);
            // A schema with no usage gets no entry, so callers must read a missing key as zero.
            if (total > 0)
                result[s.PublicId] = total;
        }

        return new SchemaUsageCountsDto(result);
    }

    // Captures the schema name of a $ref token, up to the closing quote or a backslash.
    [GeneratedRegex(@"#/components/schemas/([^""\\]+)")]
    private static partial Regex SchemaRefPattern();

    /// <summary>
    /// Inline JSON per spec whose $ref tokens count as schema usage:
    ///   - request and response bodies of endpoints in the latest spec versions;
    ///   - request body and response component JSON in the latest spec versions.
    /// Parameter component JSON is not scanned.
    /// </summary>
    private async Task<List<SpecScopedJson>> LoadInlineSchemaJsonsAsync(
        List<long> specIds, List<long> latestVersionIds, CancellationToken cancellationToken)
    {
        // Endpoints in the latest version partitions of the project's specs.
        var endpointsInScope = _dbContext.Endpoints.AsNoTracking()
            .Where(e => specIds.Contains(e.ApiSpecificationId)
                        && e.SpecVersionId.HasValue
                        && latestVersionIds.Contains(e.SpecVersionId.Value));

        // Rows from all four tables go into one list. Pass 2 treats them the same way and needs
        // only the spec id to resolve names.
        var result = new List<SpecScopedJson>();

        // Non-empty, non-deleted JSON per table, each tagged with its spec.
        result.AddRange(await _dbContext.EndpointRequestBodies.AsNoTracking()
            .Where(rb => rb.SchemaJson != null && rb.SchemaJson != "" && !rb.IsDeleted)
            .Join(endpointsInScope, rb => rb.EndpointId, e => e.Id,
                (rb, e) => new SpecScopedJson(e.ApiSpecificationId, rb.SchemaJson!))
            .ToListAsync(cancellationToken));
        result.AddRange(await _dbContext.EndpointResponses.AsNoTracking()
            .Where(r => r.SchemaJson != null && r.SchemaJson != "" && !r.IsDeleted)
            .Join(endpointsInScope, r => r.EndpointId, e => e.Id,
                (r, e) => new SpecScopedJson(e.ApiSpecificationId, r.SchemaJson!))
            .ToListAsync(cancellationToken));
        // Component JSON carries its own spec and version columns, so it needs no join.
        result.AddRange(await _dbContext.RequestBodyComponents.AsNoTracking()
            .Where(c => c.SchemaJson != null && c.SchemaJson != "" && !c.IsDeleted
                        && specIds.Contains(c.ApiSpecificationId)
                        && c.SpecVersionId.HasValue
                        && latestVersionIds.Contains(c.SpecVersionId.Value))
            .Select(c => new SpecScopedJson(c.ApiSpecificationId, c.SchemaJson!))
            .ToListAsync(cancellationToken));
        result.AddRange(await _dbContext.ResponseComponents.AsNoTracking()
            .Where(c => c.SchemaJson != null && c.SchemaJson != "" && !c.IsDeleted
                        && specIds.Contains(c.ApiSpecificationId)
                        && c.SpecVersionId.HasValue
                        && latestVersionIds.Contains(c.SpecVersionId.Value))
            .Select(c => new SpecScopedJson(c.ApiSpecificationId, c.SchemaJson!))
            .ToListAsync(cancellationToken));

        // No text is deduplicated, so the same JSON stored in two rows is scanned twice and
        // counted twice.
        return result;
    }
}
