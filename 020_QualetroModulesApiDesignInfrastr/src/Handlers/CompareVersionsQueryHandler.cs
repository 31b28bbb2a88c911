/*
 * Computes the difference between two versions of one API specification, scoped to a project and
 * organization. The source version is either the one requested or a baseline resolved from the
 * target; with neither, an empty diff is returned. Endpoints of both versions are matched by
 * method and path, and schemas by name, into Removed, Added and Modified entries. Endpoints
 * present in both versions are then enriched with parameter, response and request-body sub-diffs
 * loaded by separate queries. Enrichment must follow CompareEndpoints, because it patches that
 * list by index and may append to it. Every query is a no-tracking read.
 */
using Qualetro.Modules.ApiDesign.Application.Queries.CompareVersions;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Read-only query handler; it holds two database contexts, one for API design data and one for
/// projects, and shares no state between calls beyond them.
/// </summary>
public class CompareVersionsQueryHandler : IQueryHandler<CompareVersionsQuery, VersionDiffResultDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CompareVersionsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<VersionDiffResultDto> Handle(CompareVersionsQuery request, CancellationToken cancellationToken)
    {
        // The specification lookup below is filtered by this internal id, so a specification
        // belonging to another project is reported as SPEC_NOT_FOUND.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Only the internal Id is projected, because every later query filters by
        // ApiSpecificationId.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // The target must belong to the resolved specification; its RowVersion bytes are later
        // turned into a Base64 string by ToDto.
        var targetVersion = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.PublicId == request.TargetVersionId && v.ApiSpecificationId == spec.Id)
            .Select(v => new
            {
                v.Id, v.PublicId, v.VersionNumber, v.Status, v.CreatedAt, v.PublishedAt, v.PublishTarget, v.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (targetVersion is null)
            throw new NotFoundException("Target version not found.", "TARGET_VERSION_NOT_FOUND");

        // A baseline is looked up only when no explicit source was requested; the (long?) cast
        // lets both branches of the conditional share one nullable type.
        var baselineVersionId = request.SourceVersionId.HasValue
            ? (long?)null
            : await LatestSpecVersionQueries.ResolveBaselineVersionIdAsync(_dbContext, spec.Id, targetVersion.Id, cancellationToken);

        // When SourceVersionId is not supplied and no baseline exists, return empty diff
        if (!request.SourceVersionId.HasValue && !baselineVersionId.HasValue)
        {
            // The empty result has a null source, zero counts in all six summary fields and empty
            // endpoint and schema lists.
            var emptyTarget = ToDto(
                targetVersion.PublicId, targetVersion.VersionNumber, targetVersion.Status,
                targetVersion.CreatedAt, targetVersion.PublishedAt, targetVersion.PublishTarget, targetVersion.RowVersion);

            return new VersionDiffResultDto(
                null,
                emptyTarget,
                new DiffSummary(0, 0, 0, 0, 0, 0),
                [],
                []);
        }

        // The conditional inside Where matches the explicit source by PublicId, otherwise the
        // baseline by internal Id; baselineVersionId has a value here because the branch above
        // returned when both were absent.
        var sourceVersion = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id
                && (request.SourceVersionId.HasValue
                    ? v.PublicId == request.SourceVersionId.Value
                    : v.Id == baselineVersionId!.Value))
            .Select(v => new
            {
                v.Id, v.PublicId, v.VersionNumber, v.Status, v.CreatedAt, v.PublishedAt, v.PublishTarget, v.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (sourceVersion is null)
            throw new NotFoundException("Source version not found.", "SOURCE_VERSION_NOT_FOUND");

        // If SourceVersionId equals TargetVersionId, both sides load the same rows and every
        // comparison below finds no changes.
        var sourceDto = ToDto(sourceVersion.PublicId, sourceVersion.VersionNumber, sourceVersion.Status,
            sourceVersion.CreatedAt, sourceVersion.PublishedAt, sourceVersion.PublishTarget, sourceVersion.RowVersion);
        var targetDto = ToDto(targetVersion.PublicId, targetVersion.VersionNumber, targetVersion.Status,
            targetVersion.CreatedAt, targetVersion.PublishedAt, targetVersion.PublishTarget, targetVersion.RowVersion);

        // The loads run one after another because a single DbContext instance does not support
        // concurrent operations.
        var sourceEndpoints = await LoadEndpointsAsync(spec.Id, sourceVersion.Id, cancellationToken);
        var targetEndpoints = await LoadEndpointsAsync(spec.Id, targetVersion.Id, cancellationToken);

        var sourceSchemas = await LoadSchemasAsync(spec.Id, sourceVersion.Id, cancellationToken);
        var targetSchemas = await LoadSchemasAsync(spec.Id, targetVersion.Id, cancellationToken);

        // Produces the coarse list that EnrichEndpointSubDiffsAsync then mutates in place, so this
        // order of calls is required.
        var endpointChanges = CompareEndpoints(sourceEndpoints, targetEndpoints);

        await EnrichEndpointSubDiffsAsync(
            endpointChanges, sourceEndpoints, targetEndpoints,
            spec.Id, sourceVersion.Id, targetVersion.Id, cancellationToken);

        var schemaChanges = CompareSchemas(sourceSchemas, targetSchemas);

        // Counted after enrichment, so endpoints flagged only by parameter, response or
        // request-body sub-diffs are included in EndpointsModified.
        var summary = new DiffSummary(
            EndpointsAdded: endpointChanges.Count(e => e.ChangeType == DiffChangeType.Added),
            EndpointsRemoved: endpointChanges.Count(e => e.ChangeType == DiffChangeType.Removed),
            EndpointsModified: endpointChanges.Count(e => e.ChangeType == DiffChangeType.Modified),
            SchemasAdded: schemaChanges.Count(s => s.ChangeType == DiffChangeType.Added),
            SchemasRemoved: schemaChanges.Count(s => s.ChangeType == DiffChangeType.Removed),
            SchemasModified: schemaChanges.Count(s => s.ChangeType == DiffChangeType.Modified));

        return new VersionDiffResultDto(sourceDto, targetDto, summary, endpointChanges, schemaChanges);
    }

    /// <summary>
    /// Flattens projected version fields into the contract DTO, encoding the concurrency token as
    /// Base64.
    /// </summary>
    private static SpecVersionDto ToDto(Guid publicId, string versionNumber, VersionStatus status,
        DateTime createdAt, DateTime? publishedAt, PublishTarget? publishTarget, byte[] rowVersion)
    {
        return new SpecVersionDto(
            publicId, versionNumber, status, createdAt, publishedAt, publishTarget,
            Convert.ToBase64String(rowVersion));
    }

    /// <summary>
    /// Loads one version's endpoints ordered by SortOrder, then Path, then Method; this order
    /// decides which row wins when later grouping keeps the last of a duplicated method and path.
    /// </summary>
    private async Task<List<EndpointDto>> LoadEndpointsAsync(
        long specId, long specVersionId, CancellationToken cancellationToken)
    {
        var rows = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == specId && e.SpecVersionId == specVersionId)
            .OrderBy(e => e.SortOrder)
            .ThenBy(e => e.Path)
            .ThenBy(e => e.Method)
            .Select(EndpointDtoMapper.RowProjection)
            .ToListAsync(cancellationToken);

        return [.. rows.Select(e => EndpointDtoMapper.ToDto(e, null))];
    }

    private async Task<List<SchemaDto>> LoadSchemasAsync(
        long specId, long specVersionId, CancellationToken cancellationToken)
    {
        // Schemas are ordered by name; the schema type and property count are derived afterwards
        // from the stored JSON text rather than read from columns.
        var rows = await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == specId && s.SpecVersionId == specVersionId)
            .OrderBy(s => s.Name)
            .Select(s => new
            {
                s.PublicId,
                s.Name,
                s.Description,
                s.JsonSchema,
                s.CreatedAt,
                s.ModifiedAt,
                s.RowVersion
            })
            .ToListAsync(cancellationToken);

        // ExtractSchemaType and CountProperties each parse the JSON independently, and the raw
        // text is kept so schema sub-diffs can parse it again.
        return [.. rows.Select(s => new SchemaDto(
            s.PublicId, s.Name, s.Description,
            ExtractSchemaType(s.JsonSchema), CountProperties(s.JsonSchema),
            s.CreatedAt, s.ModifiedAt,
            Convert.ToBase64String(s.RowVersion),
            s.JsonSchema))];
    }

    /// <summary>
    /// Matches endpoints by a "METHOD:path" key, so changing only the method, e.g. GET:/users to
    /// POST:/users, reports one Removed and one Added entry rather than a Modified one.
    /// </summary>
    private static List<EndpointDiffEntry> CompareEndpoints(
        List<EndpointDto> sourceEndpoints,
        List<EndpointDto> targetEndpoints)
    {
        // Grouping before ToDictionary avoids a duplicate-key exception; with duplicate keys only
        // the last endpoint in load order takes part in the diff.
        var changes = new List<EndpointDiffEntry>();

        // Build dictionaries keyed by "METHOD:path"
        var sourceByKey = sourceEndpoints
            .GroupBy(e => $"{e.Method}:{e.Path}")
            .ToDictionary(g => g.Key, g => g.Last());
        var targetByKey = targetEndpoints
            .GroupBy(e => $"{e.Method}:{e.Path}")
            .ToDictionary(g => g.Key, g => g.Last());

        // Removed: present in source but not in target
        foreach (var (key, source) in sourceByKey)
        {
            // Removed entries carry only the source endpoint and no changed-field list.
            if (!targetByKey.ContainsKey(key))
            {
                changes.Add(new EndpointDiffEntry(
                    DiffChangeType.Removed,
                    source,
                    null,
                    null));
            }
        }

        // Added: present in target but not in source; Modified: present in both, check coarse-grained field differences
        foreach (var (key, target) in targetByKey)
        {
            // Keys found only in the target become Added entries; continue skips the field
            // comparison, which needs both sides.
            if (!sourceByKey.TryGetValue(key, out var source))
            {
                changes.Add(new EndpointDiffEntry(
                    DiffChangeType.Added,
                    null,
                    target,
                    null));
                continue;
            }

            // An endpoint present in both versions with no coarse field change is left out here,
            // although enrichment may still add it later.
            var changedFields = GetEndpointChangedFields(source, target);
            if (changedFields.Count > 0)
            {
                changes.Add(new EndpointDiffEntry(
                    DiffChangeType.Modified,
                    source,
                    target,
                    changedFields));
            }
        }

        // Orders Removed, then Added, then Modified, each by path; for a Removed entry Target is
        // null, so its source path is used.
        return changes
            .OrderBy(c => c.ChangeType switch
            {
                DiffChangeType.Removed => 0,
                DiffChangeType.Added => 1,
                DiffChangeType.Modified => 2,
                _ => 3
            })
            .ThenBy(c => c.Target?.Path ?? c.Source!.Path)
            .ToList();
    }

    /// <summary>
    /// Parameters and responses are compared only by count here, so renaming a parameter leaves the
    /// count equal and is found only by the enrichment sub-diff.
    /// </summary>
    private static List<string> GetEndpointChangedFields(EndpointDto source, EndpointDto target)
    {
        var fields = new List<string>();

        if (source.Summary != target.Summary) fields.Add("summary");
        if (source.OperationId != target.OperationId) fields.Add("operationId");
        // Tag order is ignored, so ["b","a"] and ["a","b"] count as unchanged.
        if (!TagsEqual(source.Tags, target.Tags)) fields.Add("tags");
        if (source.IsDeprecated != target.IsDeprecated) fields.Add("deprecated");
        if (source.ParameterCount != target.ParameterCount) fields.Add("parameters");
        if (source.ResponseCount != target.ResponseCount) fields.Add("responses");

        return fields;
    }

    /// <summary>
    /// Order-insensitive comparison of two tag arrays; a null array equals only another null, so
    /// null against an empty array counts as changed.
    /// </summary>
    private static bool TagsEqual(string[]? a, string[]? b)
    {
        if (a is null && b is null) return true;
        if (a is null || b is null) return false;
        if (a.Length != b.Length) return false;
        // Sorting keeps duplicates, so ["a","a"] against ["a","b"] passes the length check and
        // still differs.
        var aSorted = a.OrderBy(x => x);
        var bSorted = b.OrderBy(x => x);
        return aSorted.SequenceEqual(bSorted);
    }

    /// <summary>
    /// Same matching and last-wins rule as endpoints, keyed by schema name, so a renamed schema
    /// shows as one Removed and one Added entry.
    /// </summary>
    private static List<SchemaDiffEntry> CompareSchemas(
        List<SchemaDto> sourceSchemas,
        List<SchemaDto> targetSchemas)
    {
        var changes = new List<SchemaDiffEntry>();

        var sourceByName = sourceSchemas
            .GroupBy(s => s.Name)
            .ToDictionary(g => g.Key, g => g.Last());
        var targetByName = targetSchemas
            .GroupBy(s => s.Name)
            .ToDictionary(g => g.Key, g => g.Last());

        // Removed: in source but not in target
        foreach (var (name, source) in sourceByName)
        {
            // Removed schemas carry only the source and no field or sub-diff lists.
            if (!targetByName.ContainsKey(name))
            {
                changes.Add(new SchemaDiffEntry(
                    DiffChangeType.Removed,
                    source,
                    null,
                    null));
            }
        }

        // Added: in target but not in source; Modified: check coarse-grained differences
        foreach (var (name, target) in targetByName)
        {
            if (!sourceByName.TryGetValue(name, out var source))
            {
                changes.Add(new SchemaDiffEntry(
                    DiffChangeType.Added,
                    null,
                    target,
                    null));
                continue;
            }

            // Sub-diffs are computed first because GetSchemaChangedFields turns non-empty property
            // or enum changes into "properties" and "enum" fields.
            var (propertyChanges, enumChanges) = CompareSchemaSubDiffs(source, target);
            var changedFields = GetSchemaChangedFields(source, target, propertyChanges, enumChanges);
            if (changedFields.Count > 0)
            {
                // Empty sub-diff lists are stored as null, so consumers see null rather than an
                // empty list.
                changes.Add(new SchemaDiffEntry(
                    DiffChangeType.Modified,
                    source,
                    target,
                    changedFields,
                    propertyChanges.Count > 0 ? propertyChanges : null,
                    enumChanges.Count > 0 ? enumChanges : null));
            }
        }

        // Same ordering as endpoints, by change type and then by schema name.
        return changes
            .OrderBy(c => c.ChangeType switch
            {
                DiffChangeType.Removed => 0,
                DiffChangeType.Added => 1,
                DiffChangeType.Modified => 2,
                _ => 3
            })
            .ThenBy(c => c.Target?.Name ?? c.Source!.Name)
            .ToList();
    }

    /// <summary>
    /// Skips parsing when either side has no JSON or the texts are identical; texts differing only
    /// in whitespace are still passed to the differ.
    /// </summary>
    private static (
        List<SchemaPropertyDiffEntry> Properties,
        List<EnumValueDiffEntry> EnumValues) CompareSchemaSubDiffs(SchemaDto source, SchemaDto target)
    {
        if (source.JsonSchema is null || target.JsonSchema is null || source.JsonSchema == target.JsonSchema)
            return ([], []);

        return (
            SchemaPropertyDiffer.CompareSchemaProperties(source.JsonSchema, target.JsonSchema),
            SchemaPropertyDiffer.CompareEnumValues(source.JsonSchema, target.JsonSchema));
    }

    /// <summary>
    /// Lists which coarse fields differ; a non-empty result is what makes a schema Modified.
    /// </summary>
    private static List<string> GetSchemaChangedFields(
        SchemaDto source, SchemaDto target,
        List<SchemaPropertyDiffEntry> propertyChanges,
        List<EnumValueDiffEntry> enumChanges)
    {
        var fields = new List<string>();

        if (source.Description != target.Description) fields.Add("description");
        if (source.SchemaType != target.SchemaType) fields.Add("type");
        if (propertyChanges.Count > 0) fields.Add("properties");
        if (enumChanges.Count > 0) fields.Add("enum");

        return fields;
    }

    /// <summary>
    /// Returns the base type from the root "type" keyword, falling back to "object" when the JSON
    /// fails to parse, has no "type", or ReadBaseType yields null.
    /// </summary>
    private static string ExtractSchemaType(string jsonSchema)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            if (doc.RootElement.TryGetProperty("type", out var typeElement))
                return JsonSchemaTypeReader.ReadBaseType(typeElement) ?? "object";
        }
        catch { }
        return "object";
    }

    /// <summary>
    /// Counts the keys of the root "properties" object; invalid JSON, a missing key or a non-object
    /// value all give 0.
    /// </summary>
    private static int CountProperties(string jsonSchema)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            if (doc.RootElement.TryGetProperty("properties", out var propsElement)
                && propsElement.ValueKind == JsonValueKind.Object)
            {
                return propsElement.EnumerateObject().Count();
            }
        }
        catch { }
        return 0;
    }

    // --- Enrichment for Modified endpoints ---

    private async Task EnrichEndpointSubDiffsAsync(
        List<EndpointDiffEntry> endpointChanges,
        List<EndpointDto> sourceEndpoints,
        List<EndpointDto> targetEndpoints,
        long specId,
        long sourceVersionId,
        long targetVersionId,
        CancellationToken ct)
    {
        // Rebuilds the same "METHOD:path" dictionaries with the same last-wins rule as
        // CompareEndpoints, so both passes pick the same endpoint for each key.
        var sourceByKey = sourceEndpoints.GroupBy(e => $"{e.Method}:{e.Path}").ToDictionary(g => g.Key, g => g.Last());
        var targetByKey = targetEndpoints.GroupBy(e => $"{e.Method}:{e.Path}").ToDictionary(g => g.Key, g => g.Last());

        // Find which keys are common (present in both)
        var commonKeys = sourceByKey.Keys.Where(k => targetByKey.ContainsKey(k)).ToList();
        // Without endpoints common to both versions there is nothing to sub-diff and the six
        // queries are skipped.
        if (commonKeys.Count == 0)
            return;

        // Load parameters, responses and request bodies for endpoints present in both versions
        var sourcePublicIds = commonKeys.Select(k => sourceByKey[k].Id).ToHashSet();
        // EndpointDto.Id holds the public Guid here, since the loaders match it against e.PublicId
        // and key their results by PublicId.
        var targetPublicIds = commonKeys.Select(k => targetByKey[k].Id).ToHashSet();

        // Each sub-diff source is loaded with one query per version for all common endpoints,
        // rather than one query per endpoint.
        var sourceParams = await LoadParametersForEndpointsAsync(specId, sourceVersionId, sourcePublicIds, ct);
        var targetParams = await LoadParametersForEndpointsAsync(specId, targetVersionId, targetPublicIds, ct);

        var sourceResponses = await LoadResponsesForEndpointsAsync(specId, sourceVersionId, sourcePublicIds, ct);
        var targetResponses = await LoadResponsesForEndpointsAsync(specId, targetVersionId, targetPublicIds, ct);

        var sourceBodies = await LoadRequestBodiesForEndpointsAsync(specId, sourceVersionId, sourcePublicIds, ct);
        var targetBodies = await LoadRequestBodiesForEndpointsAsync(specId, targetVersionId, targetPublicIds, ct);

        // Build index from key to position in endpointChanges for fast lookup
        var keyToIndex = new Dictionary<string, int>();
        // Only Modified entries are indexed; Removed and Added keys never appear among the common
        // keys, so they need no lookup.
        for (int i = 0; i < endpointChanges.Count; i++)
        {
            var c = endpointChanges[i];
            if (c.ChangeType == DiffChangeType.Modified && c.Target is not null)
            {
                var key = $"{c.Target.Method}:{c.Target.Path}";
                keyToIndex[key] = i;
            }
        }

        var enriched = false;
        foreach (var key in commonKeys)
        {
            var s = sourceByKey[key];
            var t = targetByKey[key];

            // An endpoint with no non-deleted parameters gets no dictionary entry, so a missing
            // key is treated as an empty list.
            var sSrcParams = sourceParams.GetValueOrDefault(s.Id) ?? [];
            var tTgtParams = targetParams.GetValueOrDefault(t.Id) ?? [];
            var paramChanges = CompareParameters(sSrcParams, tTgtParams);

            var sSrcResps = sourceResponses.GetValueOrDefault(s.Id) ?? [];
            var tTgtResps = targetResponses.GetValueOrDefault(t.Id) ?? [];
            var respChanges = CompareResponses(sSrcResps, tTgtResps);

            // A missing request body stays null, and CompareRequestBody reads null as absent.
            var rbSrc = sourceBodies.GetValueOrDefault(s.Id);
            var rbTgt = targetBodies.GetValueOrDefault(t.Id);
            var reqBodyChange = CompareRequestBody(rbSrc, rbTgt);

            // If already in endpointChanges as Modified, enrich it
            if (keyToIndex.TryGetValue(key, out var idx))
            {
                // Replaces the record with a copy that attaches the sub-diffs, leaving its coarse
                // ChangedFields as they were; empty lists become null.
                endpointChanges[idx] = endpointChanges[idx] with
                {
                    ParameterChanges = paramChanges.Count > 0 ? paramChanges : null,
                    ResponseChanges = respChanges.Count > 0 ? respChanges : null,
                    RequestBodyChange = reqBodyChange,
                };
            }
            else if (paramChanges.Count > 0 || respChanges.Count > 0 || reqBodyChange is not null)
            {
                // Not flagged by coarse-grained diff but has sub-diff changes — add it
                var changedFields = new List<string>();
                // The changed fields of an added entry name only the sub-diff areas that actually
                // changed.
                if (paramChanges.Count > 0) changedFields.Add("parameters");
                if (respChanges.Count > 0) changedFields.Add("responses");
                if (reqBodyChange is not null) changedFields.Add("requestBody");

                // Appended at the end of the list, which breaks the ordering set by
                // CompareEndpoints until the list is sorted again.
                endpointChanges.Add(new EndpointDiffEntry(
                    DiffChangeType.Modified,
                    s,
                    t,
                    changedFields,
                    paramChanges.Count > 0 ? paramChanges : null,
                    respChanges.Count > 0 ? respChanges : null,
                    reqBodyChange));
                enriched = true;
            }
        }

        // Sorting is skipped when nothing was appended, because patching by index keeps the
        // existing order.
        if (enriched)
            SortEndpointChanges(endpointChanges);
    }

    /// <summary>
    /// Sorts in place, clearing and refilling the caller's list, because the handler keeps its
    /// reference; the ordering matches CompareEndpoints.
    /// </summary>
    private static void SortEndpointChanges(List<EndpointDiffEntry> changes)
    {
        var sorted = changes
            .OrderBy(c => c.ChangeType switch
            {
                DiffChangeType.Removed => 0,
                DiffChangeType.Added => 1,
                DiffChangeType.Modified => 2,
                _ => 3
            })
            .ThenBy(c => c.Target?.Path ?? c.Source!.Path)
            .ToList();
        changes.Clear();
        changes.AddRange(sorted);
    }

    // --- Parameter diff loading ---

    private async Task<Dictionary<Guid, List<ParameterDiffInfo>>> LoadParametersForEndpointsAsync(
        long specId,
        long specVersionId,
        HashSet<Guid> endpointPublicIds,
        CancellationToken ct)
    {
        // Flattens each matching endpoint's non-deleted parameters into rows, with location and
        // schema type as lower-case text; endpoints without such parameters produce no rows.
        var rows = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == specId
                && e.SpecVersionId == specVersionId
                && !e.IsDeleted
                && endpointPublicIds.Contains(e.PublicId))
            .SelectMany(e => e.Parameters.Where(p => !p.IsDeleted), (e, p) => new
                {
                    EndpointPublicId = e.PublicId,
                    p.Name,
                    Location = p.In.ToString().ToLowerInvariant(),
                    p.Required,
                    SchemaType = p.SchemaType.ToString().ToLowerInvariant(),
                })
            .ToListAsync(ct);

        // Groups rows by endpoint public id, so each endpoint maps to a list of name, location,
        // required flag and schema type.
        return rows
            .GroupBy(p => p.EndpointPublicId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(p => new ParameterDiffInfo(p.Name, p.Location, p.Required, p.SchemaType)).ToList());
    }

    // --- Response diff loading ---

    private async Task<Dictionary<Guid, List<ResponseDiffInfo>>> LoadResponsesForEndpointsAsync(
        long specId,
        long specVersionId,
        HashSet<Guid> endpointPublicIds,
        CancellationToken ct)
    {
        // Loads non-deleted responses with their inline schema and their component's schema so
        // ResolveResponseContent can resolve content; EF Core requires the same filter on each
        // Include of one navigation.
        var endpoints = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.ResponseComponent)
                .ThenInclude(c => c!.Schema)
            .Where(e => e.ApiSpecificationId == specId
                && e.SpecVersionId == specVersionId
                && !e.IsDeleted
                && endpointPublicIds.Contains(e.PublicId))
            .ToListAsync(ct);

        // Every matched endpoint gets an entry, possibly an empty list; the IsDeleted filter is
        // applied again on the loaded collection.
        return endpoints.ToDictionary(
            e => e.PublicId,
            e => e.Responses.Where(r => !r.IsDeleted).Select(r =>
            {
                // Only the resolved schema JSON is kept for comparison; the other resolved values
                // are discarded.
                var (json, _, _, _) = EndpointDtoMapper.ResolveResponseContent(r);
                return new ResponseDiffInfo(r.StatusCode, r.Description, r.ContentType, json);
            }).ToList());
    }

    // --- RequestBody diff loading ---

    private async Task<Dictionary<Guid, RequestBodyDiffInfo>> LoadRequestBodiesForEndpointsAsync(
        long specId,
        long specVersionId,
        HashSet<Guid> endpointPublicIds,
        CancellationToken ct)
    {
        // Loads each endpoint's request body with its inline schema and its component's schema so
        // ResolveRequestBodyContent can resolve the schema name, JSON and example.
        var endpoints = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb!.Schema)
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb!.RequestBodyComponent)
                .ThenInclude(c => c!.Schema)
            .Where(e => e.ApiSpecificationId == specId
                && e.SpecVersionId == specVersionId
                && !e.IsDeleted
                && endpointPublicIds.Contains(e.PublicId))
            .ToListAsync(ct);

        var result = new Dictionary<Guid, RequestBodyDiffInfo>();
        foreach (var e in endpoints)
        {
            var rb = e.RequestBody;
            // A missing or soft-deleted body gets no entry, so the comparison treats it as absent.
            if (rb is null || rb.IsDeleted) continue;

            var (json, _, schemaName, example) = EndpointDtoMapper.ResolveRequestBodyContent(rb);
            result[e.PublicId] = new RequestBodyDiffInfo(rb.Required, rb.ContentType, rb.Description, schemaName, json, example);
        }
        return result;
    }

    // --- Parameter diff comparison ---

    private static List<ParameterDiffEntry> CompareParameters(
        List<ParameterDiffInfo> sourceParams,
        List<ParameterDiffInfo> targetParams)
    {
        // Keys parameters by "name:location", so moving id from query to path reports one Removed
        // and one Added entry; entries stay unsorted, Removed first.
        var changes = new List<ParameterDiffEntry>();

        var sourceByKey = sourceParams.GroupBy(p => $"{p.Name}:{p.Location}").ToDictionary(g => g.Key, g => g.Last());
        var targetByKey = targetParams.GroupBy(p => $"{p.Name}:{p.Location}").ToDictionary(g => g.Key, g => g.Last());

        foreach (var (key, source) in sourceByKey)
        {
            if (!targetByKey.ContainsKey(key))
                changes.Add(new ParameterDiffEntry(DiffChangeType.Removed, source, null, null));
        }

        foreach (var (key, target) in targetByKey)
        {
            if (!sourceByKey.TryGetValue(key, out var source))
            {
                changes.Add(new ParameterDiffEntry(DiffChangeType.Added, null, target, null));
                continue;
            }

            var changedFields = new List<string>();
            // Only the required flag and schema type are compared; other parameter attributes do
            // not mark a change.
            if (source.Required != target.Required) changedFields.Add("required");
            if (source.SchemaType != target.SchemaType) changedFields.Add("schemaType");

            if (changedFields.Count > 0)
                changes.Add(new ParameterDiffEntry(DiffChangeType.Modified, source, target, changedFields));
        }

        return changes;
    }

    // --- RequestBody diff comparison ---

    private static RequestBodyDiffEntry? CompareRequestBody(
        RequestBodyDiffInfo? source,
        RequestBodyDiffInfo? target)
    {
        // Returns null when there is no body on either side or nothing differs, which the
        // enrichment step reads as no request-body change.
        if (source is null && target is null) return null;
        // An added body is compared against an empty object, so the property differ sees every
        // property of the new schema as new; a null schema gives no property list.
        if (source is null) return new RequestBodyDiffEntry(DiffChangeType.Added, null, target, null, ComparePropertiesOrNull("{}", target!.SchemaJson));
        // A removed body carries no property-level diff.
        if (target is null) return new RequestBodyDiffEntry(DiffChangeType.Removed, source, null, null!);

        var changedFields = new List<string>();
        if (source.Required != target.Required) changedFields.Add("required");
        if (source.ContentType != target.ContentType) changedFields.Add("contentType");
        if (source.Description != target.Description) changedFields.Add("description");
        // The schema counts as changed when either the resolved schema name or the raw JSON text
        // differs.
        if (source.SchemaName != target.SchemaName || source.SchemaJson != target.SchemaJson) changedFields.Add("schema");
        if (source.Example != target.Example) changedFields.Add("example");

        // Property-level changes are attached only to Modified bodies, and only when
        // ComparePropertiesOrNull finds some.
        return changedFields.Count > 0
            ? new RequestBodyDiffEntry(DiffChangeType.Modified, source, target, changedFields, ComparePropertiesOrNull(source.SchemaJson, target.SchemaJson))
            : null;
    }

    /// <summary>
    /// Returns null when either schema is missing, the texts are identical, or the differ reports
    /// nothing, so callers store null instead of an empty list.
    /// </summary>
    private static List<SchemaPropertyDiffEntry>? ComparePropertiesOrNull(string? sourceJsonSchema, string? targetJsonSchema)
    {
        if (sourceJsonSchema is null || targetJsonSchema is null || sourceJsonSchema == targetJsonSchema)
            return null;
        var changes = SchemaPropertyDiffer.CompareSchemaProperties(sourceJsonSchema, targetJsonSchema);
        return changes.Count > 0 ? changes : null;
    }

    // --- Response diff comparison ---

    private static List<ResponseDiffEntry> CompareResponses(
        List<ResponseDiffInfo> sourceResponses,
        List<ResponseDiffInfo> targetResponses)
    {
        // Matches responses by status code, with the last response kept per code; e.g. source 200,
        // 404 against target 200, 201 gives 404 Removed, 201 Added, and 200 only if something
        // differs.
        var changes = new List<ResponseDiffEntry>();

        var sourceByStatus = sourceResponses.GroupBy(r => r.StatusCode).ToDictionary(g => g.Key, g => g.Last());
        var targetByStatus = targetResponses.GroupBy(r => r.StatusCode).ToDictionary(g => g.Key, g => g.Last());

        foreach (var (code, source) in sourceByStatus)
        {
            if (!targetByStatus.ContainsKey(code))
                changes.Add(new ResponseDiffEntry(DiffChangeType.Removed, source, null, null, null));
        }

        foreach (var (code, target) in targetByStatus)
        {
            if (!sourceByStatus.TryGetValue(code, out var source))
            {
                // Added responses get the same comparison against an empty object that added
                // request bodies use.
                changes.Add(new ResponseDiffEntry(DiffChangeType.Added, null, target, null, ComparePropertiesOrNull("{}", target.SchemaJson)));
                continue;
            }

            var changedFields = new List<string>();
            if (source.Description != target.Description) changedFields.Add("description");
            if (source.ContentType != target.ContentType) changedFields.Add("contentType");
            // Schemas are compared as raw JSON text, so formatting-only differences still mark the
            // schema as changed and trigger the property comparison.
            if (source.SchemaJson != target.SchemaJson) changedFields.Add("schema");

            if (changedFields.Count > 0)
                changes.Add(new ResponseDiffEntry(DiffChangeType.Modified, source, target, changedFields, ComparePropertiesOrNull(source.SchemaJson, target.SchemaJson)));
        }

        return changes;
    }
}
