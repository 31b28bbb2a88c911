/*
 * Counts how often each schema of one API specification is used and returns the totals keyed by
 * schema public id. It first resolves the project, the specification and an optional version, then
 * loads the matching non-deleted schemas. Two kinds of use are added together. Direct schema id
 * links from endpoint request bodies, responses and parameters, and from the three component
 * tables, are counted by grouped database queries. Text references of the form
 * "#/components/schemas/Name" are found by a regex in inline schema JSON, including other schemas'
 * JSON, and resolved by name within the same version.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemaUsageCounts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public partial class GetSchemaUsageCountsQueryHandler : IQueryHandler<GetSchemaUsageCountsQuery, SchemaUsageCountsDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    /// <summary>
    /// Group 1 captures the schema name up to the next double quote or backslash; in
    /// "$ref":"#/components/schemas/Pet" it yields "Pet", and an escaped quote in nested JSON also
    /// ends the name.
    /// </summary>
    [GeneratedRegex(@"#/components/schemas/([^""\\]+)")]
    private static partial Regex SchemaRefPattern();

    public GetSchemaUsageCountsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SchemaUsageCountsDto> Handle(GetSchemaUsageCountsQuery request, CancellationToken cancellationToken)
    {
        // Resolves the internal project id; the specification lookup below is restricted to it, so
        // a specification from another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Fetches the specification and the optional version id in one round trip. An unknown or
        // foreign version id yields null, which is reported as not found below.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new
            {
                s.Id,
                VersionId = request.VersionPublicId.HasValue
                    ? _dbContext.SpecVersions
                        .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id)
                        .Select(v => (long?)v.Id)
                        .FirstOrDefault()
                    : (long?)null
            })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var versionId = spec.VersionId;
        // A requested version that did not resolve is an error, while no requested version leaves
        // versionId null, which means every version of the specification is counted.
        if (request.VersionPublicId.HasValue && !versionId.HasValue)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // This stays an unexecuted query; it is embedded as a subquery in the Contains filters
        // below, so endpoint ids are never loaded into memory.
        var endpointIds = _dbContext.Endpoints.AsNoTracking()
            .Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted && (!versionId.HasValue || e.SpecVersionId == versionId.Value))
            .Select(e => e.Id);

        var schemas = _dbContext.Schemas.AsNoTracking()
            .Where(s => s.ApiSpecificationId == spec.Id && !s.IsDeleted);
        if (versionId.HasValue)
            schemas = schemas.Where(s => s.SpecVersionId == versionId.Value);

        var schemaRows = await schemas
            .Select(s => new { s.Id, s.PublicId, s.Name, s.JsonSchema, VersionId = (long?)s.SpecVersionId })
            .ToListAsync(cancellationToken);

        // Keys combine version and name case-insensitively, so "7|Pet" and "7|pet" share one
        // entry; when several rows produce the same key, only the first row's id receives text
        // reference counts.
        var nameToId = schemaRows
            .GroupBy(s => SchemaKey(s.VersionId, s.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // Text reference counts per internal schema id, filled from schema JSON first and then
        // from endpoint and component JSON.
        var jsonRefCounts = new Dictionary<long, int>();

        // Every match whose name resolves in the source's version adds one, so a name repeated
        // three times in one document counts three; unknown names and, when excludeSelfId is
        // given, a schema's reference to itself are skipped.
        void CountJsonRefs(string json, long? sourceVersionId, long? excludeSelfId = null)
        {
            foreach (Match match in SchemaRefPattern().Matches(json))
            {
                var name = match.Groups[1].Value;
                if (!nameToId.TryGetValue(SchemaKey(sourceVersionId, name), out var id) || (excludeSelfId.HasValue && id == excludeSelfId.Value))
                    continue;
                jsonRefCounts[id] = jsonRefCounts.GetValueOrDefault(id) + 1;
            }
        }

        // Schema-to-schema references, passing the row's own id so a recursive schema does not
        // count itself as used.
        foreach (var row in schemaRows)
        {
            if (!string.IsNullOrEmpty(row.JsonSchema))
                CountJsonRefs(row.JsonSchema, row.VersionId, row.Id);
        }

        // Each of these queries yields one schema id per linking row; endpoint-based rows are
        // limited through endpointIds, component rows by specification and version directly.
        var reqBodyQuery = _dbContext.EndpointRequestBodies.AsNoTracking()
            .Where(rb => rb.SchemaId != null && !rb.IsDeleted && endpointIds.Contains(rb.EndpointId))
            .Select(rb => rb.SchemaId!.Value);
        var respQuery = _dbContext.EndpointResponses.AsNoTracking()
            .Where(r => r.SchemaId != null && !r.IsDeleted && endpointIds.Contains(r.EndpointId))
            .Select(r => r.SchemaId!.Value);
        var paramQuery = _dbContext.EndpointParameters.AsNoTracking()
            .Where(p => p.SchemaId != null && !p.IsDeleted && endpointIds.Contains(p.EndpointId))
            .Select(p => p.SchemaId!.Value);
        var reqComponentQuery = _dbContext.RequestBodyComponents.AsNoTracking()
            .Where(c => c.SchemaId != null && !c.IsDeleted && c.ApiSpecificationId == spec.Id
                && (!versionId.HasValue || c.SpecVersionId == versionId.Value))
            .Select(c => c.SchemaId!.Value);
        var respComponentQuery = _dbContext.ResponseComponents.AsNoTracking()
            .Where(c => c.SchemaId != null && !c.IsDeleted && c.ApiSpecificationId == spec.Id
                && (!versionId.HasValue || c.SpecVersionId == versionId.Value))
            .Select(c => c.SchemaId!.Value);
        var paramComponentQuery = _dbContext.ParameterComponents.AsNoTracking()
            .Where(c => c.SchemaId != null && !c.IsDeleted && c.ApiSpecificationId == spec.Id
                && (!versionId.HasValue || c.SpecVersionId == versionId.Value))
            .Select(c => c.SchemaId!.Value);

        // Grouping runs in the database; a schema id missing from a dictionary simply has no links
        // of that kind and counts as zero later.
        var reqBodyCounts = await reqBodyQuery
            .GroupBy(sid => sid)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        var respCounts = await respQuery
            .GroupBy(sid => sid)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        var paramCounts = await paramQuery
            .GroupBy(sid => sid)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        var reqComponentCounts = await reqComponentQuery
            .GroupBy(sid => sid)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        var respComponentCounts = await respComponentQuery
            .GroupBy(sid => sid)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        var paramComponentCounts = await paramComponentQuery
            .GroupBy(sid => sid)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, cancellationToken);

        // The join to Endpoints supplies the endpoint's version, so names in the JSON resolve
        // against schemas of that same version rather than across versions.
        var reqBodyJsons = _dbContext.EndpointRequestBodies.AsNoTracking()
            .Where(rb => rb.SchemaJson != null && rb.SchemaJson != "" && !rb.IsDeleted && endpointIds.Contains(rb.EndpointId))
            .Join(_dbContext.Endpoints, rb => rb.EndpointId, e => e.Id,
                (rb, e) => new { VersionId = (long?)e.SpecVersionId, Json = rb.SchemaJson! });
        var respJsons = _dbContext.EndpointResponses.AsNoTracking()
            .Where(r => r.SchemaJson != null && r.SchemaJson != "" && !r.IsDeleted && endpointIds.Contains(r.EndpointId))
            .Join(_dbContext.Endpoints, r => r.EndpointId, e => e.Id,
                (r, e) => new { VersionId = (long?)e.SpecVersionId, Json = r.SchemaJson! });
        var reqComponentJsons = _dbContext.RequestBodyComponents.AsNoTracking()
            .Where(c => c.SchemaJson != null && c.SchemaJson != "" && !c.IsDeleted && c.ApiSpecificationId == spec.Id
                && (!versionId.HasValue || c.SpecVersionId == versionId.Value))
            .Select(c => new { VersionId = (long?)c.SpecVersionId, Json = c.SchemaJson! });
        var respComponentJsons = _dbContext.ResponseComponents.AsNoTracking()
            .Where(c => c.SchemaJson != null && c.SchemaJson != "" && !c.IsDeleted && c.ApiSpecificationId == spec.Id
                && (!versionId.HasValue || c.SpecVersionId == versionId.Value))
            .Select(c => new { VersionId = (long?)c.SpecVersionId, Json = c.SchemaJson! });

        // The four sources share one anonymous shape, so they are concatenated into a single query
        // and fetched together.
        var allJsons = await reqBodyJsons
            .Concat(respJsons)
            .Concat(reqComponentJsons)
            .Concat(respComponentJsons)
            .ToListAsync(cancellationToken);

        foreach (var jsonStr in allJsons)
            CountJsonRefs(jsonStr.Json, jsonStr.VersionId);

        // Results are keyed by public id because internal ids are not returned.
        var counts = new Dictionary<Guid, int>();
        foreach (var s in schemaRows)
        {
            // For example, a schema linked by two request bodies and one response component, and
            // referenced three times in JSON, gets 3 here and 6 after adding jsonRef.
            var total = reqBodyCounts.GetValueOrDefault(s.Id)
                + respCounts.GetValueOrDefault(s.Id)
                + paramCounts.GetValueOrDefault(s.Id)
                + reqComponentCounts.GetValueOrDefault(s.Id)
                + respComponentCounts.GetValueOrDefault(s.Id)
                + paramComponentCounts.GetValueOrDefault(s.Id);

            var jsonRef = jsonRefCounts.GetValueOrDefault(s.Id);

            var totalWithRef = total + jsonRef;
            // Unused schemas are left out, so a caller must treat a missing key as zero.
            if (totalWithRef > 0)
                counts[s.PublicId] = totalWithRef;
        }

        return new SchemaUsageCountsDto(counts);
    }

    /// <summary>
    /// A null version interpolates as an empty string, giving "|Pet"; the separator keeps version
    /// and name from running together.
    /// </summary>
    private static string SchemaKey(long? versionId, string name) => $"{versionId}|{name}";
}
