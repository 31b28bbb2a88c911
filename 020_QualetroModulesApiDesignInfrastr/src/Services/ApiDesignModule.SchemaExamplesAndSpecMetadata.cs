/*
 * Handles several API-design data tasks over the shared `_dbContext`: editing schema examples,
 * reading and building JSON Schema text, storing spec translations, and answering batch and
 * per-spec queries about endpoints, deprecations and versioning. `UpdateSchemaExamplesAsync`
 * passes the stored JSON through `SetPropertyField` once per example, saves, and then publishes an
 * `EntityChangedIntegrationEvent` through `_publisher`, tagged with `_currentUser`'s connection
 * id. `ParseSchemaProperties` and `SetPropertyField` read only the top-level "properties" object
 * of a schema, while `BuildJsonSchemaString` writes the same shape from a generated payload. The
 * query methods use LINQ to Entities and return empty collections or zero counts when nothing
 * matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    /// <summary>
    /// Returns false only when the schema is missing or soft-deleted; otherwise it returns true,
    /// even if no example was applied. Each example is written as a JSON string, so {"age":"42"}
    /// stores "example":"42" and not the number 42.
    /// </summary>
    public async Task<bool> UpdateSchemaExamplesAsync(
        long schemaId,
        Dictionary<string, string> propertyExamples,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var schema = await _dbContext.Schemas
            .FirstOrDefaultAsync(s => s.Id == schemaId && !s.IsDeleted, cancellationToken);

        if (schema == null) return false;

        var currentJson = schema.JsonSchema;

        // Each call parses the output of the previous one, so later examples build on earlier
        // edits in dictionary order.
        foreach (var (propName, exampleValue) in propertyExamples)
        {
            var updated = SetPropertyField(currentJson, propName, "example", exampleValue);
            // A null result means the property name was not found, the schema has no "properties",
            // or the JSON did not parse; in that case the last good text is kept and the loop goes
            // on.
            if (updated != null) currentJson = updated;
        }

        // Name, description and ref path are passed back unchanged, so only the JSON text changes.
        schema.Update(schema.Name, currentJson, schema.Description, schema.RefPath);
        schema.SetModified(userId);
        // The save comes before the event is published, so a failed save throws before any event
        // is sent.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // If no version row matches, FirstOrDefaultAsync yields the default value of PublicId's
        // type, and that value is what the event carries.
        var specPublicId = await _dbContext.SpecVersions
            .Where(v => v.Id == schema.SpecVersionId)
            .Select(v => v.PublicId)
            .FirstOrDefaultAsync(cancellationToken);
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            specPublicId,
            "schema",
            schema.PublicId,
            "updated",
            _currentUser.SignalRConnectionId), cancellationToken);
        return true;
    }

    /// <summary>
    /// The cast to long? makes FirstOrDefaultAsync return null rather than 0 when no non-deleted
    /// schema has this public id.
    /// </summary>
    public async Task<long?> GetSchemaIdByPublicIdAsync(Guid schemaPublicId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.PublicId == schemaPublicId && !s.IsDeleted)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Parses a JSON Schema string and extracts property metadata.
    /// Handles typical OpenAPI schema format with "type", "properties", "required".
    /// </summary>
    private static IReadOnlyList<SchemaPropertyContextDto> ParseSchemaProperties(string jsonSchema)
    {
        // Only JsonException is caught; text that is not valid JSON yields an empty list instead
        // of an error.
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            var root = doc.RootElement;

            // A schema without a top-level "properties" member, such as a bare "string" type or a
            // $ref, has no properties to report.
            if (!root.TryGetProperty("properties", out var properties))
                return Array.Empty<SchemaPropertyContextDto>();

            // Matching ignores case, so "Id" in "required" marks a property named "id" as
            // required.
            var requiredSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (root.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in required.EnumerateArray())
                {
                    var name = item.GetString();
                    // JSON null entries in "required" give a null name and are skipped.
                    if (name != null) requiredSet.Add(name);
                }
            }

            var result = new List<SchemaPropertyContextDto>();

            foreach (var prop in properties.EnumerateObject())
            {
                // "object" is the fallback both when "type" is absent and when the reader returns
                // null for it.
                var type = prop.Value.TryGetProperty("type", out var typeEl)
                    ? Qualetro.Modules.ApiDesign.Domain.Schemas.JsonSchemaTypeReader.ReadBaseType(typeEl) ?? "object"
                    : "object";

                var description = prop.Value.TryGetProperty("description", out var descEl)
                    ? descEl.GetString()
                    : null;

                var format = prop.Value.TryGetProperty("format", out var fmtEl)
                    ? fmtEl.GetString()
                    : null;

                // JsonElement.ToString gives a string's value without quotes and the raw JSON text
                // for anything else, so 42 becomes "42" and {"a":1} is kept as its JSON text.
                var example = prop.Value.TryGetProperty("example", out var exEl)
                    ? exEl.ToString()
                    : null;

                IReadOnlyList<string>? enumValues = null;
                if (prop.Value.TryGetProperty("enum", out var enumEl) && enumEl.ValueKind == JsonValueKind.Array)
                {
                    // Enum members are turned into text the same way, so numbers and strings both
                    // appear as plain text.
                    enumValues = enumEl.EnumerateArray()
                        .Select(e => e.ToString())
                        .ToList();
                }

                result.Add(new SchemaPropertyContextDto(
                    prop.Name,
                    type,
                    requiredSet.Contains(prop.Name),
                    description,
                    format,
                    example,
                    enumValues));
            }

            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<SchemaPropertyContextDto>();
        }
    }

    /// <summary>
    /// Rebuilds the whole document instead of editing it in place, copying every member unchanged
    /// except fieldName inside the named property. Property names are compared ordinally, so case
    /// must match. A null value removes the field and writes nothing in its place. Returns null
    /// when "properties" or the named property is missing, or when the input is not valid JSON.
    /// </summary>
    private static string? SetPropertyField(string jsonSchema, string propertyName, string fieldName, string value)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            var root = doc.RootElement;

            if (!root.TryGetProperty("properties", out var properties))
                return null;

            if (!properties.TryGetProperty(propertyName, out var prop))
                return null;

            using var ms = new System.IO.MemoryStream();
            // The writer lives in its own using block so that disposing it flushes the buffered
            // output into the stream before ms.ToArray reads it; reading earlier could return
            // cut-off JSON.
            using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = false }))
            {
                writer.WriteStartObject();

                // Root members are written back in their original order, and "properties" is
                // rebuilt at its own position.
                foreach (var rootProp in root.EnumerateObject())
                {
                    if (rootProp.Name == "properties")
                    {
                        writer.WritePropertyName("properties");
                        writer.WriteStartObject();

                        foreach (var p in properties.EnumerateObject())
                        {
                            writer.WritePropertyName(p.Name);

                            // Only this property is rebuilt field by field; every other property
                            // is copied whole through WriteTo.
                            if (p.Name == propertyName)
                            {
                                writer.WriteStartObject();
                                bool fieldWritten = false;
                                foreach (var field in p.Value.EnumerateObject())
                                {
                                    // An existing field is replaced where it stands, which keeps
                                    // the field order.
                                    if (field.Name == fieldName)
                                    {
                                        if (value != null)
                                        {
                                            writer.WritePropertyName(fieldName);
                                            writer.WriteStringValue(value);
                                        }
                                        fieldWritten = true;
                                    }
                                    else
                                    {
                                        field.WriteTo(writer);
                                    }
                                }
                                // When the field was absent it is added last, for example
                                // {"type":"integer"} with "5" becomes
                                // {"type":"integer","example":"5"}.
                                if (!fieldWritten && value != null)
                                {
                                    writer.WritePropertyName(fieldName);
                                    writer.WriteStringValue(value);
                                }
                                writer.WriteEndObject();
                            }
                            else
                            {
                                p.Value.WriteTo(writer);
                            }
                        }

                        writer.WriteEndObject();
                    }
                    else
                    {
                        rootProp.WriteTo(writer);
                    }
                }

                writer.WriteEndObject();
            }

            // The result has no indentation, so any formatting in the stored text is lost after
            // the first edit.
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Translation persistence
    public async Task SaveSpecTranslationAsync(
        long specId,
        string locale,
        string sourceLocale,
        string translatedContentJson,
        int itemCount,
        long userId,
        CancellationToken cancellationToken = default)
    {
        // Works as an upsert keyed by spec id and locale: an existing row gets new content, item
        // count and user, and sourceLocale is only stored when a row is created.
        var existing = await _dbContext.SpecificationTranslations
            .FirstOrDefaultAsync(t => t.ApiSpecificationId == specId && t.Locale == locale, cancellationToken);

        if (existing != null)
        {
            existing.Update(translatedContentJson, itemCount, userId);
        }
        else
        {
            // The organization id is read only for new rows; if the spec is not found,
            // FirstOrDefaultAsync yields the default for that column's type.
            var orgId = await _dbContext.ApiSpecifications
                .Where(s => s.Id == specId)
                .Select(s => s.OrganizationId)
                .FirstOrDefaultAsync(cancellationToken);

            var entity = Domain.Entities.SpecificationTranslation.Create(
                specId, locale, sourceLocale, translatedContentJson, itemCount, userId, orgId);
            _dbContext.SpecificationTranslations.Add(entity);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    private partial record GeneratedSpecPayload(
        string Title,
        string? Description,
        List<GeneratedSchemaPayload>? Schemas,
        List<GeneratedEndpointPayload>? Endpoints,
        List<GeneratedSecuritySchemePayload>? SecuritySchemes);

    /// <summary>
    /// Always produces an object schema. Each property's type falls back to "string", optional
    /// keywords are added only when present, and "required" is left out when it would be empty. A
    /// property {Name:"tags", Type:"array", ItemsType:"string", Required:true} serializes as
    /// {"type":"object","properties":{"tags":{"type":"array","items":{"type":"string"}}},"required":["tags"]}.
    /// </summary>
    private static string BuildJsonSchemaString(GeneratedSchemaPayload schema)
    {
        var properties = new Dictionary<string, object?>();
        var required = new List<string>();

        if (schema.Properties != null)
        {
            foreach (var prop in schema.Properties)
            {
                var propObj = new Dictionary<string, object?>
                {
                    ["type"] = prop.Type ?? "string",
                };

                if (prop.Format != null) propObj["format"] = prop.Format;
                if (prop.Description != null) propObj["description"] = prop.Description;
                // An empty enum list is left out, so the schema does not allow only an empty set
                // of values.
                if (prop.EnumValues is { Count: > 0 })
                    propObj["enum"] = prop.EnumValues;
                // ItemsType is used only when Type is exactly "array"; the check is
                // case-sensitive, and a null Type falls back to "string" with no items.
                if (prop.Type == "array" && prop.ItemsType != null)
                    propObj["items"] = new Dictionary<string, string?> { ["type"] = prop.ItemsType };

                // If two properties share a name, the later one replaces the earlier definition.
                properties[prop.Name] = propObj;

                if (prop.Required) required.Add(prop.Name);
            }
        }

        var schemaObj = new Dictionary<string, object?>
        {
            ["type"] = "object",
            ["properties"] = properties,
        };

        if (required.Count > 0) schemaObj["required"] = required;
        if (schema.Description != null) schemaObj["description"] = schema.Description;

        // Dictionary keys are written as given, so the JSON Schema keywords keep their lowercase
        // spelling.
        return JsonSerializer.Serialize(schemaObj, new JsonSerializerOptions { WriteIndented = false });
    }

    // Cross-spec refs detector. Looks for "$ref": "<url-or-path>"
    // patterns in the raw JsonSchema blob. Internal component refs ("#/components/schemas/X")
    // are excluded because those point inside the same spec.
    private static IEnumerable<string> ExtractCrossProjectRefs(string? schemaJson)
    {
        // This is a lazy iterator, so null or blank input yields nothing and the regex only runs
        // once enumeration starts.
        if (string.IsNullOrWhiteSpace(schemaJson)) yield break;
        // Group 1 holds the quoted value after "$ref", for example
        // other.yaml#/components/schemas/Pet; a value that is not a string literal is not matched.
        var matches = Regex.Matches(schemaJson, @"""\$ref""\s*:\s*""([^""]+)""");
        foreach (Match m in matches)
        {
            var refValue = m.Groups[1].Value;
            if (string.IsNullOrWhiteSpace(refValue)) continue;
            // Refs that start with '#' stay inside the same document, so
            // "#/components/schemas/Pet" is skipped; each other occurrence is yielded, including
            // repeats.
            if (refValue.StartsWith('#')) continue;
            yield return refValue;
        }
    }

    // Batch endpoint-count surface for solution canvas hydrator.
    // Counts every endpoint across the latest spec version of each requested spec.
    // Specs without endpoints are absent from the result dictionary.
    public async Task<IReadOnlyDictionary<long, int>> GetEndpointCountsBySpecAsync(IEnumerable<long> specIds, CancellationToken cancellationToken = default)
    {
        // A null input is treated as empty, so the result is an empty dictionary and no query
        // runs.
        var ids = specIds?.ToList() ?? new List<long>();
        if (ids.Count == 0) return new Dictionary<long, int>();

        // Only the newest version by CreatedAt is counted, since a new version copies the endpoints
        // of the one before it; deleted endpoints and versions are left out by the query filters.
        var counts = await _dbContext.Endpoints
            .Join(_dbContext.SpecVersions,
                e => e.SpecVersionId,
                v => v.Id,
                (e, v) => new { e, v })
            .Where(x => ids.Contains(x.v.ApiSpecificationId)
                && x.v.Id == _dbContext.SpecVersions
                    .Where(l => l.ApiSpecificationId == x.v.ApiSpecificationId)
                    .OrderByDescending(l => l.CreatedAt)
                    .Select(l => l.Id)
                    .FirstOrDefault())
            .GroupBy(x => x.v.ApiSpecificationId)
            .Select(g => new { SpecId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Specs whose newest version has no endpoints have no key, so callers should read a
        // missing key as zero.
        return counts.ToDictionary(x => x.SpecId, x => x.Count);
    }

    public async Task<IReadOnlyDictionary<long, long>> GetSpecIdsByEndpointIdsAsync(IEnumerable<long> endpointIds, CancellationToken cancellationToken = default)
    {
        // Returns an empty map for null input, and drops ids that are zero or negative along with
        // duplicates before querying.
        if (endpointIds is null) return new Dictionary<long, long>();
        var idList = endpointIds.Where(id => id > 0).Distinct().ToList();
        if (idList.Count == 0) return new Dictionary<long, long>();

        // Endpoints that are deleted, unknown, or attached to a deleted version produce no row, so
        // their ids are absent from the result.
        var rows = await _dbContext.Endpoints
            .Where(e => idList.Contains(e.Id) && !e.IsDeleted)
            .Join(
                _dbContext.SpecVersions.Where(sv => !sv.IsDeleted),
                e => e.SpecVersionId,
                sv => sv.Id,
                (e, sv) => new { e.Id, sv.ApiSpecificationId })
            .ToListAsync(cancellationToken);

        return rows.ToDictionary(r => r.Id, r => r.ApiSpecificationId);
    }

    /// <summary>
    /// Lists live deprecation plans for the spec's endpoints and schemas, each with its successor
    /// endpoint when one is set. A successor in another spec is labelled with that spec's slug, or
    /// its name when no slug exists. Without specVersionId, entities from every version of the spec
    /// are included.
    /// </summary>
    public async Task<IReadOnlyList<SpecDeprecationInfoDto>> GetActiveDeprecationsForSpecAsync(
        long specId,
        long? specVersionId = null,
        CancellationToken cancellationToken = default)
    {
        // The spec's operations and schemas, narrowed to the given version when one is passed.
        var endpoints = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => e.ApiSpecificationId == specId && !e.IsDeleted
                && (specVersionId == null || e.SpecVersionId == specVersionId))
            .Select(e => new { e.Id, e.PublicId, e.Method, e.Path })
            .ToDictionaryAsync(e => e.Id, cancellationToken);

        var schemas = await _dbContext.Schemas.AsNoTracking()
            .Where(s => s.ApiSpecificationId == specId && !s.IsDeleted
                && (specVersionId == null || s.SpecVersionId == specVersionId))
            .Select(s => new { s.Id, s.PublicId })
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        // Returns early when there is nothing to match, which skips the plan query.
        if (endpoints.Count == 0 && schemas.Count == 0)
            return Array.Empty<SpecDeprecationInfoDto>();

        // These key lists are the only ids the plan query admits, which is what makes the
        // dictionary lookups in the loop below safe.
        var endpointIds = endpoints.Keys.ToList();
        var schemaIds = schemas.Keys.ToList();

        // Only plans still in force count (DeprecationPlan.IsActive: not retired, cancelled or
        // rejected).
        var plans = await _dbContext.DeprecationPlans.AsNoTracking()
            .Where(d => !d.IsDeleted
                && d.Phase != DeprecationPhase.Retired
                && d.Phase != DeprecationPhase.Cancelled
                && d.Phase != DeprecationPhase.Rejected
                && ((d.EntityType == "endpoint" && endpointIds.Contains(d.EntityId))
                    || (d.EntityType == "schema" && schemaIds.Contains(d.EntityId))))
            .ToListAsync(cancellationToken);

        if (plans.Count == 0)
            return Array.Empty<SpecDeprecationInfoDto>();

        // Successor endpoints are looked up by id alone, without filtering on spec or deletion,
        // because they may live in another spec.
        var successorIds = plans.Where(d => d.SuccessorEndpointId.HasValue)
            .Select(d => d.SuccessorEndpointId!.Value)
            .Distinct()
            .ToList();
        var successors = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => successorIds.Contains(e.Id))
            .Select(e => new { e.Id, e.Method, e.Path, e.ApiSpecificationId })
            .ToDictionaryAsync(e => e.Id, cancellationToken);

        // Only specs other than this one need a display name, since a same-spec successor is shown
        // without one.
        var otherSpecIds = successors.Values.Select(e => e.ApiSpecificationId).Where(id => id != specId).Distinct().ToList();
        var otherSpecNames = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(sp => otherSpecIds.Contains(sp.Id))
            .Select(sp => new { sp.Id, Name = sp.PublicSlug ?? sp.Name })
            .ToDictionaryAsync(sp => sp.Id, sp => sp.Name, cancellationToken);

        var result = new List<SpecDeprecationInfoDto>(plans.Count);
        foreach (var plan in plans)
        {
            var isOp = plan.EntityType == "endpoint";
            // Each plan's EntityId is a key of the matching dictionary, because the query accepted
            // only "endpoint" ids from the endpoint keys and "schema" ids from the schema keys.
            var entityPublicId = isOp ? endpoints[plan.EntityId].PublicId : schemas[plan.EntityId].PublicId;
            // The method's enum name is upper-cased for display, and schemas get empty method and
            // path strings.
            var method = isOp ? endpoints[plan.EntityId].Method.ToString().ToUpperInvariant() : string.Empty;
            var path = isOp ? endpoints[plan.EntityId].Path : string.Empty;

            // The successor is null when the plan names none or its id was not found; sameSpec is
            // then true, so the null-forgiving lookup for the spec name is never reached.
            var successor = plan.SuccessorEndpointId is { } sid && successors.TryGetValue(sid, out var found) ? found : null;
            var sameSpec = successor is null || successor.ApiSpecificationId == specId;

            result.Add(new SpecDeprecationInfoDto(
                EntityType: isOp ? "op" : "schema",
                EntityPublicId: entityPublicId,
                Method: method,
                Path: path,
                Phase: plan.Phase.ToString(),
                SunsetAt: plan.SunsetAt,
                MigrationGuide: plan.MigrationGuide ?? string.Empty,
                SuccessorMethod: successor?.Method.ToString().ToUpperInvariant() ?? string.Empty,
                SuccessorPath: successor?.Path ?? string.Empty,
                SuccessorSpecName: sameSpec ? string.Empty : otherSpecNames.GetValueOrDefault(successor!.ApiSpecificationId, string.Empty),
                SuccessorInSameSpec: sameSpec));
        }

        return result;
    }

    /// <summary>
    /// Reports counts of 0 or 1 for a single spec; a missing or deleted spec gives all zeros.
    /// </summary>
    public async Task<VersioningDisciplineDto> GetSpecVersioningDisciplineAsync(
        long specId, CancellationToken cancellationToken = default)
    {
        // The same measure as the per-project GetVersioningDisciplineAsync, over one spec.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.Id == specId && !s.IsDeleted)
            .Select(s => new { s.Id, HasVersioningStrategy = s.VersioningStrategy != null })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            return new VersioningDisciplineDto(0, 0, 0);

        // Only a published, non-deleted version counts; drafts and other statuses do not.
        var hasPublished = await _dbContext.SpecVersions.AsNoTracking()
            .AnyAsync(v => v.ApiSpecificationId == specId
                && v.Status == VersionStatus.Published
                && !v.IsDeleted, cancellationToken);

        return new VersioningDisciplineDto(
            TotalSpecs: 1,
            SpecsWithPublishedVersion: hasPublished ? 1 : 0,
            SpecsUsingVersioningStrategy: spec.HasVersioningStrategy ? 1 : 0);
    }
}
