using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    /// <summary>
    /// Assembles the schemas of <paramref name="apiSpecificationId"/> that carry a ref path as a single
    /// <c>{ "schemas": { ... } }</c> fragment. Schemas are loaded in one non-tracking query.
    /// </summary>
    public async Task<string?> BuildResolvedSchemaBundleAsync(long apiSpecificationId, CancellationToken cancellationToken = default)
    {
        var schemas = await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == apiSpecificationId && !s.IsDeleted && s.RefPath != null)
            .Select(s => new { s.Name, s.RefPath, s.JsonSchema })
            .ToListAsync(cancellationToken);

        var bundle = new JsonObject();

        // Pass 1: canonical entries under their ref-path suffix keys. Pass 2: friendly-name aliases,
        // which never override an existing pass-1 entry at the same key.
        foreach (var schema in schemas)
        {
            var suffix = SchemaRefKeys.SuffixOf(schema.RefPath);
            if (suffix is not null)
            {
                AddSchema(bundle, suffix, schema.JsonSchema, overwrite: true);
            }
        }

        // This loop must run after the first one, so every canonical key is already present when
        // an alias is checked against it.
        foreach (var schema in schemas)
        {
            // Aliases are added only for schemas whose ref path yields a suffix, so a schema
            // without a canonical entry gets no name entry either. Empty or null names are
            // skipped.
            if (SchemaRefKeys.SuffixOf(schema.RefPath) is not null && !string.IsNullOrEmpty(schema.Name))
            {
                AddSchema(bundle, schema.Name, schema.JsonSchema, overwrite: false);
            }
        }

        // An empty bundle returns null instead of an empty fragment.
        return bundle.Count == 0 ? null : new JsonObject { ["schemas"] = bundle }.ToJsonString();
    }

    /// <summary>
    /// Returns <c>key -&gt; jsonSchema</c> for a specification's schemas: keyed by
    /// <see cref="Schema.RefPath"/> where one is set, and always by <c>__id__{id}</c>.
    /// </summary>
    public async Task<Dictionary<string, string>> BuildSchemaLookupAsync(long apiSpecificationId, CancellationToken cancellationToken = default)
    {
        var schemas = await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == apiSpecificationId && !s.IsDeleted)
            .Select(s => new { s.Id, s.RefPath, s.JsonSchema })
            .ToListAsync(cancellationToken);

        // Ordinal comparison makes keys case-sensitive, so ref paths differing only in case stay
        // separate entries.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var schema in schemas)
        {
            if (!string.IsNullOrEmpty(schema.RefPath))
            {
                // If two schemas share a ref path, the later one in query order replaces the
                // earlier.
                map[schema.RefPath] = schema.JsonSchema;
            }

            // Every schema is also reachable by id, including those with no ref path.
            map[$"__id__{schema.Id}"] = schema.JsonSchema;
        }

        return map;
    }

    /// <summary>
    /// The specification's component schemas as the raw <c>components.schemas</c> object
    /// (name -&gt; schema), built from <see cref="BuildResolvedSchemaBundleAsync"/>; null when the
    /// specification has none.
    /// </summary>
    private async Task<string?> BuildComponentSchemasJsonAsync(long apiSpecificationId, CancellationToken cancellationToken)
    {
        var bundle = await BuildResolvedSchemaBundleAsync(apiSpecificationId, cancellationToken);
        return bundle is null ? null : JsonNode.Parse(bundle)?["schemas"]?.ToJsonString();
    }
}
