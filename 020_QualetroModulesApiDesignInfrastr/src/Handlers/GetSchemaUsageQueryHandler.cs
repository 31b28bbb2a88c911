/*
 * Reports where one schema of an API specification is used: by endpoints, by other schemas and by
 * reusable components. Handle resolves the project, specification, optional version and schema in
 * turn, throwing NotFoundException when a step finds nothing. It then runs read-only queries that
 * either match a stored SchemaId or search stored JSON text for the schema's $ref strings.
 * Endpoint results are merged and deduplicated, referencing schemas are refined to property names
 * by ExtractReferencingPropertyNames, and the three sorted lists are returned with their combined
 * count.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemaUsage;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public partial class GetSchemaUsageQueryHandler : IQueryHandler<GetSchemaUsageQuery, SchemaUsageDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Used only to turn the request's project public id into the internal id that scopes the
    /// specification lookup.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSchemaUsageQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SchemaUsageDto> Handle(GetSchemaUsageQuery request, CancellationToken cancellationToken)
    {
        // Resolved first, so a specification from another project is not found even when its
        // public id matches.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        // The version lookup runs inside the spec query. An unknown VersionPublicId gives a null
        // VersionId, which is reported as not found below.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, VersionId = request.VersionPublicId.HasValue
                ? _dbContext.SpecVersions.Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == s.Id).Select(v => (long?)v.Id).FirstOrDefault()
                : null })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        // versionId stays null when no version was requested, and the queries below then treat
        // null as every version.
        var versionId = spec.VersionId;
        if (request.VersionPublicId.HasValue && versionId is null)
            throw new NotFoundException("Spec version not found.", "VERSION_NOT_FOUND");

        // The schema must belong to the resolved specification and not be soft-deleted; its Id,
        // Name and RefPath drive every match that follows.
        var schema = await _dbContext.Schemas.AsNoTracking()
            .Where(s => s.PublicId == request.SchemaPublicId && s.ApiSpecificationId == spec.Id && !s.IsDeleted)
            .Select(s => new { s.Id, s.Name, s.RefPath })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");

        // Keys of the $ref forms by which this schema may be referenced.
        var refKeys = SchemaRefKeys.For(schema.Name, schema.RefPath);
        // Only the first two keys become search needles, and they act as plain substring filters;
        // for referencing schemas, exact matching against all keys happens later in
        // ExtractReferencingPropertyNames. altTargetRef is null when there is one key, and each
        // query then skips its second Contains.
        var targetRef = SchemaRefKeys.Needle(refKeys[0]);
        var altTargetRef = refKeys.Count > 1 ? SchemaRefKeys.Needle(refKeys[1]) : null;

        // Live endpoints of the specification, limited to the requested version if any.
        var endpoints = _dbContext.Endpoints
            .Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted &&
                        (versionId == null || e.SpecVersionId == versionId.Value));

        // Endpoint usages: request bodies, responses and parameters bound to the schema
        var requestBodyUsages = await _dbContext.EndpointRequestBodies.AsNoTracking()
            .Where(rb => rb.SchemaId == schema.Id && !rb.IsDeleted)
            .Join(endpoints,
                rb => rb.EndpointId,
                e => e.Id,
                (rb, e) => new { e.PublicId, e.Method, e.Path })
            .ToListAsync(cancellationToken);

        // Like the request body query, this joins against the endpoints query, which has not been
        // run yet, so the soft-delete and version filters run inside the same database query.
        // StatusCode is kept, so each response code becomes its own usage.
        var responseUsages = await _dbContext.EndpointResponses.AsNoTracking()
            .Where(r => r.SchemaId == schema.Id && !r.IsDeleted)
            .Join(endpoints,
                r => r.EndpointId,
                e => e.Id,
                (r, e) => new { e.PublicId, e.Method, e.Path, r.StatusCode })
            .ToListAsync(cancellationToken);

        // Parameters carry no status code, so their usages are reported with null in that
        // position.
        var parameterUsages = await _dbContext.EndpointParameters.AsNoTracking()
            .Where(p => p.SchemaId == schema.Id && !p.IsDeleted)
            .Join(endpoints,
                p => p.EndpointId,
                e => e.Id,
                (p, e) => new { e.PublicId, e.Method, e.Path })
            .ToListAsync(cancellationToken);

        // Inline request body / response SchemaJson bodies that $ref the schema.
        var jsonSchemaUsages = await _dbContext.EndpointRequestBodies.AsNoTracking()
            .Where(rb => rb.SchemaJson != null && rb.SchemaJson != "" &&
                         !rb.IsDeleted &&
                         (rb.SchemaJson.Contains(targetRef) ||
                          (altTargetRef != null && rb.SchemaJson.Contains(altTargetRef))))
            .Join(endpoints,
                rb => rb.EndpointId,
                e => e.Id,
                (rb, e) => new { e.PublicId, e.Method, e.Path })
            .ToListAsync(cancellationToken);

        // Same substring scan as for request bodies: a match only means the needle text appears
        // somewhere in the JSON, not that it is a $ref to this exact schema.
        var jsonSchemaResponseUsages = await _dbContext.EndpointResponses.AsNoTracking()
            .Where(r => r.SchemaJson != null && r.SchemaJson != "" &&
                        !r.IsDeleted &&
                        (r.SchemaJson.Contains(targetRef) ||
                         (altTargetRef != null && r.SchemaJson.Contains(altTargetRef))))
            .Join(endpoints,
                r => r.EndpointId,
                e => e.Id,
                (r, e) => new { e.PublicId, e.Method, e.Path, r.StatusCode })
            .ToListAsync(cancellationToken);

        // Link-bound rows are added before the JSON-scan rows, so DistinctBy keeps the link-bound
        // copy when both report the same endpoint and usage type. Method is rendered with ToString
        // and lowercased before sorting.
        var usages = new List<SchemaUsageItemDto>();
        usages.AddRange(requestBodyUsages.Select(u => new SchemaUsageItemDto(
            u.PublicId, u.Method.ToString().ToLowerInvariant(), u.Path, "requestBody", null)));
        usages.AddRange(responseUsages.Select(u => new SchemaUsageItemDto(
            u.PublicId, u.Method.ToString().ToLowerInvariant(), u.Path, "response", u.StatusCode)));
        usages.AddRange(parameterUsages.Select(u => new SchemaUsageItemDto(
            u.PublicId, u.Method.ToString().ToLowerInvariant(), u.Path, "parameter", null)));
        usages.AddRange(jsonSchemaUsages.Select(u => new SchemaUsageItemDto(
            u.PublicId, u.Method.ToString().ToLowerInvariant(), u.Path, "requestBody", null)));
        usages.AddRange(jsonSchemaResponseUsages.Select(u => new SchemaUsageItemDto(
            u.PublicId, u.Method.ToString().ToLowerInvariant(), u.Path, "response", u.StatusCode)));
        // Deduplicate by (endpoint, usageType, statusCode): an endpoint can be
        // found both through the schema link and through the SchemaJson scan.
        var uniqueUsages = usages
            .DistinctBy(u => (u.EndpointId, u.UsageType, u.StatusCode))
            .OrderBy(u => u.Path)
            .ThenBy(u => u.Method)
            .ToList();

        // Schema usages: other schemas whose JsonSchema references this schema.
        // Per-property match: scan each referencing schema's JSON for property-level $ref
        // to this schema and extract the enclosing property names.
        var schemaUsages = new List<SchemaUsageSchemaItemDto>();
        // Candidates are loaded into memory because matching by property needs JSON parsing. The
        // schema itself is excluded so that a self-reference is not reported.
        var referencingSchemas = await _dbContext.Schemas.AsNoTracking()
            .Where(s => s.ApiSpecificationId == spec.Id && !s.IsDeleted && s.Id != schema.Id &&
                        s.JsonSchema != null && s.JsonSchema != "" &&
                        (versionId == null || s.SpecVersionId == versionId.Value))
            .Select(s => new { s.PublicId, s.Name, s.JsonSchema })
            .ToListAsync(cancellationToken);

        foreach (var referencingSchema in referencingSchemas)
        {
            if (referencingSchema.JsonSchema is null) continue;
            // A cheap text pre-filter before parsing: schemas containing neither needle are
            // skipped.
            if (!referencingSchema.JsonSchema.Contains(targetRef) && (altTargetRef is null || !referencingSchema.JsonSchema.Contains(altTargetRef))) continue;

            // Example: a schema with properties owner {"$ref":"#/components/schemas/Pet"} and pets
            // {"items":{"$ref":"#/components/schemas/Pet"}} yields owner and pets when one of
            // refKeys is "Pet", giving two usage rows.
            var propertyNames = ExtractReferencingPropertyNames(referencingSchema.JsonSchema, refKeys);
            if (propertyNames.Count > 0)
            {
                foreach (var propName in propertyNames)
                {
                    schemaUsages.Add(new SchemaUsageSchemaItemDto(
                        referencingSchema.PublicId, referencingSchema.Name, propName));
                }
            }
            else
            {
                // Fallback: schema-level usage (schema relationships without property attribution)
                schemaUsages.Add(new SchemaUsageSchemaItemDto(
                    referencingSchema.PublicId, referencingSchema.Name, ""));
            }
        }

        // The empty property name of a schema-level row sorts before any named property of the
        // same schema.
        schemaUsages = schemaUsages
            .OrderBy(s => s.SchemaName)
            .ThenBy(s => s.PropertyName)
            .ToList();

        // Component usages: parameter, request body, and response components
        // bound to this schema by SchemaId or, for request body and response
        // components, referencing it from their SchemaJson.
        var componentUsages = new List<SchemaUsageComponentItemDto>();

        // Request body and response components match either by SchemaId or by the same substring
        // scan of their SchemaJson; parameter components below match by SchemaId only.
        var reqBodyComponentUsages = await _dbContext.RequestBodyComponents.AsNoTracking()
            .Where(c => c.ApiSpecificationId == spec.Id && !c.IsDeleted && (versionId == null || c.SpecVersionId == versionId.Value)
                        && (c.SchemaId == schema.Id
                            || (c.SchemaJson != null && c.SchemaJson != ""
                                && (c.SchemaJson.Contains(targetRef) || (altTargetRef != null && c.SchemaJson.Contains(altTargetRef))))))
            .Select(c => new { c.PublicId, c.Name })
            .ToListAsync(cancellationToken);
        componentUsages.AddRange(reqBodyComponentUsages.Select(c => new SchemaUsageComponentItemDto(c.PublicId, c.Name, "requestBody")));

        var responseComponentUsages = await _dbContext.ResponseComponents.AsNoTracking()
            .Where(c => c.ApiSpecificationId == spec.Id && !c.IsDeleted && (versionId == null || c.SpecVersionId == versionId.Value)
                        && (c.SchemaId == schema.Id
                            || (c.SchemaJson != null && c.SchemaJson != ""
                                && (c.SchemaJson.Contains(targetRef) || (altTargetRef != null && c.SchemaJson.Contains(altTargetRef))))))
            .Select(c => new { c.PublicId, c.Name })
            .ToListAsync(cancellationToken);
        componentUsages.AddRange(responseComponentUsages.Select(c => new SchemaUsageComponentItemDto(c.PublicId, c.Name, "response")));

        var paramComponentUsages = await _dbContext.ParameterComponents.AsNoTracking()
            .Where(c => c.ApiSpecificationId == spec.Id && !c.IsDeleted && (versionId == null || c.SpecVersionId == versionId.Value)
                        && c.SchemaId == schema.Id)
            .Select(c => new { c.PublicId, c.Name })
            .ToListAsync(cancellationToken);
        componentUsages.AddRange(paramComponentUsages.Select(c => new SchemaUsageComponentItemDto(c.PublicId, c.Name, "parameter")));

        // All three component kinds are interleaved by name; each item keeps its kind.
        componentUsages = componentUsages.OrderBy(c => c.ComponentName).ToList();

        // The total counts rows, not distinct referrers: a schema referencing this one through two
        // properties adds two.
        var totalUsages = uniqueUsages.Count + schemaUsages.Count + componentUsages.Count;
        return new SchemaUsageDto(uniqueUsages, schemaUsages, componentUsages, totalUsages);
    }

    // Match property-level $refs to any of the target schema's known ref
    // shapes. Extract each matching property via JSON walking
    // (properties.X.$ref and properties.X.items.$ref) with a regex fallback.
    private static List<string> ExtractReferencingPropertyNames(string jsonSchema, IReadOnlyList<string> targetKeys)
    {
        var results = new List<string>();
        // Each key becomes a full local reference, e.g. key Pet gives "#/components/schemas/Pet".
        // The comparison is ordinal and covers the whole string, so "#/components/schemas/PetList"
        // does not match Pet.
        var targetRefs = targetKeys.Select(k => $"#/components/schemas/{k}").ToList();
        bool IsTargetRef(JsonElement element) =>
            element.ValueKind == JsonValueKind.String
            && targetRefs.Contains(element.GetString(), StringComparer.Ordinal);

        // Parse errors land in the catch, and so does a root, properties value or property value
        // that is not a JSON object, since TryGetProperty and EnumerateObject throw on those.
        // Names added before the exception are kept.
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            var root = doc.RootElement;
            // Only the root's top-level properties are inspected. A schema without a properties
            // object gives an empty list, which the caller turns into a schema-level usage.
            if (!root.TryGetProperty("properties", out var props)) return results;
            foreach (var prop in props.EnumerateObject())
            {
                // A direct $ref counts once and skips the items check.
                if (prop.Value.TryGetProperty("$ref", out var refEl) && IsTargetRef(refEl))
                {
                    results.Add(prop.Name);
                    continue;
                }
                // Covers array properties whose items reference the schema; deeper nesting is not
                // walked.
                if (prop.Value.TryGetProperty("items", out var itemsEl) &&
                    itemsEl.TryGetProperty("$ref", out var itemRefEl) && IsTargetRef(itemRefEl))
                {
                    results.Add(prop.Name);
                }
            }
        }
        catch
        {
            // Fallback for JSON that cannot be walked: regex scan.
            var matches = PropertyRefPattern().Matches(jsonSchema);
            // Group 1 is the property name and group 2 the key after the schemas prefix; only keys
            // equal to one of targetKeys count. Because [^}]* cannot cross a closing brace, the
            // $ref must come before the first } inside the property's object.
            foreach (Match m in matches)
            {
                if (targetKeys.Contains(m.Groups[2].Value, StringComparer.Ordinal))
                    results.Add(m.Groups[1].Value);
            }
        }

        // Distinct removes names reported twice, such as one found by the walk before an exception
        // and then again by the regex.
        return results.Distinct().ToList();
    }

    /// <summary>
    /// Captures a quoted word key followed by an object whose $ref, before any closing brace,
    /// points into #/components/schemas/. The captured key ends at the first quote or backslash.
    /// </summary>
    [GeneratedRegex(@"""(\w+)""\s*:\s*\{[^}]*""\$ref""\s*:\s*""#/components/schemas/([^""\\]+)""")]
    private static partial Regex PropertyRefPattern();

    [GeneratedRegex(@"#/components/schemas/([^""\\]+)")]
    private static partial Regex SchemaRefPattern();
}
