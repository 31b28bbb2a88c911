/*
 * Counts the schemas of a project's non-deleted API specifications, limited to the versions
 * returned by GetLatestVersionIdsQuery, and how many of them are never referenced. Schema ids are
 * first collected from the SchemaId columns of endpoint request bodies, responses, parameters and
 * reusable components. Stored JSON is then scanned for "#/components/schemas/Name" references. A
 * schema counts as used when any of these sources points at it, except a schema's reference to
 * itself. The method returns the total and the number left unreferenced.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Dashboard.Application.Queries.GetProjectDashboard;
using Qualetro.Modules.Dashboard.Contracts.Dtos;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers
{
    public partial class GetProjectDashboardQueryHandler
        : IQueryHandler<GetProjectDashboardQuery, ProjectDashboardDto>
    {
        /// <summary>
        /// Returns (Total, Orphaned); both are zero when the project has no matching schemas.
        /// </summary>
        private async Task<(int Total, int Orphaned)> CalculateOrphanedSchemasAsync(
            long projectId,
            CancellationToken cancellationToken)
        {
            // 1. Get all relevant spec IDs
            var specIdsQuery = _apiDesignDbContext.ApiSpecifications
                .Where(s => s.ProjectId == projectId && !s.IsDeleted)
                .Select(s => s.Id);

            // Get the latest version ID for each spec
            var latestVersionIds = GetLatestVersionIdsQuery(specIdsQuery);

            // 2. Fetch all schemas
            var allSchemas = await _apiDesignDbContext.Schemas
                .AsNoTracking()
                .Where(s => specIdsQuery.Contains(s.ApiSpecificationId) &&
                            s.SpecVersionId.HasValue && latestVersionIds.Contains(s.SpecVersionId.Value) &&
                            !s.IsDeleted)
                .Select(s => new { s.Id, s.Name, s.JsonSchema })
                .ToListAsync(cancellationToken);

            // Returning here also avoids building a regex whose name group would be empty.
            if (allSchemas.Count == 0) return (0, 0);

            // 3. Gather all JSON structures that might contain references
            var usedSchemaIds = new HashSet<long>();

            // Endpoints
            var endpointIdsQuery = _apiDesignDbContext.Endpoints
                .Where(e => specIdsQuery.Contains(e.ApiSpecificationId) &&
                            e.SpecVersionId.HasValue && latestVersionIds.Contains(e.SpecVersionId.Value) &&
                            !e.IsDeleted)
                .Select(e => e.Id);

            // Endpoint Components
            usedSchemaIds = [.. await _apiDesignDbContext.EndpointRequestBodies.AsNoTracking().Where(rb => endpointIdsQuery.Contains(rb.EndpointId) && !rb.IsDeleted && rb.SchemaId.HasValue).Select(rb => rb.SchemaId!.Value).ToListAsync(cancellationToken)];
            // Each query runs separately, and the HashSet merges duplicate ids from different
            // sources.
            usedSchemaIds.UnionWith(await _apiDesignDbContext.EndpointResponses.AsNoTracking().Where(r => endpointIdsQuery.Contains(r.EndpointId) && !r.IsDeleted && r.SchemaId.HasValue).Select(r => r.SchemaId!.Value).ToListAsync(cancellationToken));
            usedSchemaIds.UnionWith(await _apiDesignDbContext.EndpointParameters.AsNoTracking().Where(p => endpointIdsQuery.Contains(p.EndpointId) && !p.IsDeleted && p.SchemaId.HasValue).Select(p => p.SchemaId!.Value).ToListAsync(cancellationToken));

            // Full Components
            var requestBodyCompIds = await _apiDesignDbContext.RequestBodyComponents.AsNoTracking().Where(c => specIdsQuery.Contains(c.ApiSpecificationId) && !c.IsDeleted && c.SchemaId.HasValue && c.SpecVersionId.HasValue && latestVersionIds.Contains(c.SpecVersionId.Value)).Select(c => c.SchemaId!.Value).ToListAsync(cancellationToken);
            // Component rows are filtered by specification and version directly rather than
            // through endpoints.
            var responseCompIds = await _apiDesignDbContext.ResponseComponents.AsNoTracking().Where(c => specIdsQuery.Contains(c.ApiSpecificationId) && !c.IsDeleted && c.SchemaId.HasValue && c.SpecVersionId.HasValue && latestVersionIds.Contains(c.SpecVersionId.Value)).Select(c => c.SchemaId!.Value).ToListAsync(cancellationToken);
            var paramCompIds = await _apiDesignDbContext.ParameterComponents.AsNoTracking().Where(c => specIdsQuery.Contains(c.ApiSpecificationId) && !c.IsDeleted && c.SchemaId.HasValue && c.SpecVersionId.HasValue && latestVersionIds.Contains(c.SpecVersionId.Value)).Select(c => c.SchemaId!.Value).ToListAsync(cancellationToken);

            // Component ids are merged only after all three component queries finish, so the set
            // holds endpoint and component ids together.
            usedSchemaIds.UnionWith(requestBodyCompIds);
            usedSchemaIds.UnionWith(responseCompIds);
            usedSchemaIds.UnionWith(paramCompIds);

            // 4. Gather all JSON content from endpoints/components to scan

            // Endpoint JSONs
            var epReqBodies = await _apiDesignDbContext.EndpointRequestBodies.AsNoTracking().Where(rb => endpointIdsQuery.Contains(rb.EndpointId) && !rb.IsDeleted && rb.SchemaJson != null).Select(rb => rb.SchemaJson!).ToListAsync(cancellationToken);
            // Only request body and response JSON is scanned; parameter rows contribute through
            // SchemaId alone.
            var epResponses = await _apiDesignDbContext.EndpointResponses.AsNoTracking().Where(r => endpointIdsQuery.Contains(r.EndpointId) && !r.IsDeleted && r.SchemaJson != null).Select(r => r.SchemaJson!).ToListAsync(cancellationToken);

            // Component JSONs
            var reqBodyCompJsons = await _apiDesignDbContext.RequestBodyComponents.AsNoTracking().Where(c => specIdsQuery.Contains(c.ApiSpecificationId) && !c.IsDeleted && c.SchemaJson != null && c.SpecVersionId.HasValue && latestVersionIds.Contains(c.SpecVersionId.Value)).Select(c => c.SchemaJson!).ToListAsync(cancellationToken);
            var respCompJsons = await _apiDesignDbContext.ResponseComponents.AsNoTracking().Where(c => specIdsQuery.Contains(c.ApiSpecificationId) && !c.IsDeleted && c.SchemaJson != null && c.SpecVersionId.HasValue && latestVersionIds.Contains(c.SpecVersionId.Value)).Select(c => c.SchemaJson!).ToListAsync(cancellationToken);

            // Null JSON is already excluded by the queries, and empty strings are dropped here, so
            // the scanner receives only non-empty text.
            var allJsonsToScan = epReqBodies.Concat(epResponses).Concat(reqBodyCompJsons).Concat(respCompJsons).Where(json => !string.IsNullOrEmpty(json)).ToList();

            // 5. Pre-filter schemas by name
            var schemaNameToIds = allSchemas
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(s => s.Id).ToList(), StringComparer.OrdinalIgnoreCase);

            // Build regex to find all #/components/schemas/XXXX
            var allNames = allSchemas.Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(n => n.Length)
                .Select(Regex.Escape);
            // Names are sorted longest first so the alternation prefers the longer of two
            // overlapping names, e.g. "PetList" is matched before "Pet" in
            // "#/components/schemas/PetList".
            var refPattern = $@"#/components/schemas/({string.Join("|", allNames)})";
            // IgnoreCase matches the case-insensitive grouping used for schemaNameToIds.
            var regex = new Regex(refPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Captures regex, schemaNameToIds and usedSchemaIds, so the scan order does not
            // matter; every call only adds ids.
            void AddUsedSchemaIds(string json, long? selfId)
            {
                // Every match in the text is handled, so a single JSON document can mark several
                // schemas as used.
                var matches = regex.Matches(json);
                foreach (Match match in matches)
                {
                    // Group 1 holds the name as written in the JSON, whose case may differ from
                    // the stored name.
                    var schemaName = match.Groups[1].Value;
                    // The lookup is case-insensitive, so "pet" finds the ids stored under "Pet".
                    if (schemaNameToIds.TryGetValue(schemaName, out var ids))
                    {
                        // Several schemas can share a name that differs only in case, and one
                        // reference marks all of them as used.
                        foreach (var id in ids)
                        {
                            // Only the schema whose own JSON is being scanned is skipped, so a
                            // same-named sibling is still marked used.
                            if (selfId.HasValue && id == selfId.Value) continue;
                            usedSchemaIds.Add(id);
                        }
                    }
                }
            }

            // 6. Scan Root JSONs
            foreach (var json in allJsonsToScan) AddUsedSchemaIds(json, null);

            // 7. Scan Schema JSONs with self-reference exclusion
            foreach (var s in allSchemas)
            {
                // Schemas without JSON cannot reference others, but they can still be marked used
                // by other sources.
                if (string.IsNullOrEmpty(s.JsonSchema)) continue;
                AddUsedSchemaIds(s.JsonSchema, s.Id);
            }

            // usedSchemaIds can hold ids from SchemaId columns that are not in allSchemas, such as
            // deleted schemas or schemas from other versions.
            var schemaIds = allSchemas.Select(s => s.Id).ToHashSet();
            // This counts only used ids that belong to the fetched set; e.g. 5 schemas and used
            // ids {1, 2, 99}, where 99 is not among them, gives 2.
            var orphanedCount = usedSchemaIds.Count(id => schemaIds.Contains(id));

            // With the example above this returns (5, 3): three schemas have no reference.
            return (allSchemas.Count, allSchemas.Count - orphanedCount);
        }
    }
}
