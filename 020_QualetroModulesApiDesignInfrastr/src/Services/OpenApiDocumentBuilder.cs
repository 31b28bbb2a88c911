/*
 * Turns one specification's stored entities into an OpenAPI JSON or YAML string.
 * BuildDocumentAsync reads the working copy, meaning rows whose SpecVersionId is null.
 * BuildDocumentForVersionAsync reads one version's rows. Both load every entity kind from
 * ApiDesignDbContext and pass them to BuildDocument, which fills an OpenApiDocument through the
 * component, path and operation builders and serializes it with Microsoft.OpenApi. The JSON text
 * is then edited again to add folder and versioning extensions. BuildPublishSnapshotAsync either
 * follows that path or converts raw imported content, and afterwards rewrites stale $ref names;
 * every query skips soft-deleted rows, and each text-editing step returns the unedited text if it
 * fails.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Shared.Exceptions;
using ParameterLocation = Microsoft.OpenApi.ParameterLocation;
using SecuritySchemeType = Qualetro.Modules.ApiDesign.Domain.Enums.SecuritySchemeType;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Builds an OpenAPI document from the data model using Microsoft.OpenApi library.
/// </summary>
public class OpenApiDocumentBuilder : IOpenApiDocumentBuilder
{
    /// <summary>
    /// Read source for every query in this class; entities are loaded with AsNoTracking or as
    /// projections, and nothing here writes them back.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Consulted only by BuildDocumentAsync; versioned builds pass an empty header map instead of
    /// resolving policies.
    /// </summary>
    private readonly IHeaderPolicyResolver _headerPolicyResolver;
    /// <summary>
    /// Used only when a publish has no data-model entities, to convert the stored raw document to
    /// JSON.
    /// </summary>
    private readonly IOpenApiService _openApiService;

    public OpenApiDocumentBuilder(ApiDesignDbContext dbContext, IHeaderPolicyResolver headerPolicyResolver, IOpenApiService openApiService)
    {
        _dbContext = dbContext;
        _headerPolicyResolver = headerPolicyResolver;
        _openApiService = openApiService;
    }

    /// <summary>
    /// Builds the OpenAPI document to be persisted in SpecVersion.Content at publish time.
    /// Detects whether endpoints/schemas exist in the data model:
    ///   - If they exist → builds from the data model, injects x-qualetro-folders, then
    ///     rewrites schema $ref values to the current schema names.
    ///   - If they don't exist → parses the stored raw content, validates it as a valid
    ///     OpenAPI document, then re-serializes. This ensures all published docs pass validation.
    /// </summary>
    public async Task<string?> BuildPublishSnapshotAsync(
        long apiSpecificationId,
        long specVersionId,
        string? rawContent,
        SpecificationFormat rawContentFormat,
        CancellationToken cancellationToken)
    {
        // Detect whether the spec_version has endpoints/schemas in the data model.
        // If not, the raw content is validated and re-serialized (content-only version).
        var hasEndpoints = await _dbContext.Endpoints
            .AnyAsync(e => e.ApiSpecificationId == apiSpecificationId
                        && e.SpecVersionId == specVersionId
                        && !e.IsDeleted, cancellationToken);

        // Schemas are queried only when no live endpoint exists, so one endpoint is enough to take
        // the data-model path.
        if (!hasEndpoints)
        {
            // A version that holds only schemas and no endpoints still counts as having a data
            // model.
            hasEndpoints = await _dbContext.Schemas
                .AnyAsync(s => s.ApiSpecificationId == apiSpecificationId
                            && s.SpecVersionId == specVersionId
                            && !s.IsDeleted, cancellationToken);
        }

        // When the data model is empty and the raw content is also blank, this test fails and the
        // method builds from the empty data model, producing a document with no paths.
        if (!hasEndpoints && !string.IsNullOrWhiteSpace(rawContent))
        {
            // No data model entities — this is a content-only (imported) spec.
            // Validate and re-serialize the raw content as JSON.
            return await _openApiService.GenerateAsync(rawContent, rawContentFormat, SpecificationFormat.Json);
        }

        // Data model entities exist — build the document from the data model,
        // inject x-qualetro-folders, then re-serialize through Microsoft.OpenApi.
        var documentJson = await BuildDocumentForVersionAsync(
            apiSpecificationId, specVersionId, SpecificationFormat.Json, cancellationToken);

        // Build a map of old schema names → new schema names from RefPath data.
        // When a schema is renamed, its RefPath still references the original name.
        // This map lets us rewrite refs so the persisted snapshot is self-consistent.
        var schemaRenameMap = await BuildSchemaRenameMapAsync(
            apiSpecificationId, specVersionId, cancellationToken);

        // Rewrite $ref values to match actual (possibly renamed) schema names
        return SchemaRefRewriter.RewriteRefs(documentJson, schemaRenameMap);
    }

    /// <summary>
    /// Builds a mapping from a schema's RefPath name to its actual current name,
    /// for schemas that have been renamed. E.g. ["CreateOrUpdateOrderCommand"] = "CreateOrUpdateOrder".
    /// </summary>
    private async Task<Dictionary<string, string>> BuildSchemaRenameMapAsync(
        long apiSpecificationId, long specVersionId, CancellationToken cancellationToken)
    {
        // Only live schemas of this version that carry a RefPath are read, and only their Name and
        // RefPath columns; a schema without a RefPath cannot hold a stale name.
        var schemasWithRefPath = await _dbContext.Schemas
            .Where(s => s.ApiSpecificationId == apiSpecificationId
                     && s.SpecVersionId == specVersionId
                     && !s.IsDeleted
                     && s.RefPath != null)
            .Select(s => new { s.Name, s.RefPath })
            .ToListAsync(cancellationToken);

        // Ordinal keys, because $ref names are case-sensitive: "Order" and "order" are separate
        // entries.
        var renameMap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var schema in schemasWithRefPath)
        {
            // RefPath values that do not point into the local components section, such as an
            // external file reference, are left out of the map.
            if (schema.RefPath!.StartsWith("#/components/schemas/", StringComparison.Ordinal))
            {
                // Example: RefPath "#/components/schemas/CreateOrUpdateOrderCommand" with Name
                // "CreateOrUpdateOrder" gives refName "CreateOrUpdateOrderCommand". That differs
                // from the name, so the pair is recorded.
                var refName = schema.RefPath["#/components/schemas/".Length..];
                // An unchanged name needs no rewrite. When two schemas carry the same stale
                // refName, TryAdd keeps the first row the query returned and ignores the rest.
                if (!string.Equals(refName, schema.Name, StringComparison.Ordinal))
                {
                    // refName is now stale — map it to the current schema name
                    renameMap.TryAdd(refName, schema.Name);
                }
            }
        }

        // The map is empty when no schema has been renamed.
        return renameMap;
    }

    /// <summary>
    /// Serializes the current application state as an OpenAPI document in the requested format.
    /// Uses Microsoft.OpenApi to create a compliant document from the data model.
    /// </summary>
    public async Task<string> BuildDocumentAsync(long apiSpecificationId, SpecificationFormat outputFormat, CancellationToken cancellationToken)
    {
        // A soft-deleted specification is treated as missing and raises the same NotFoundException
        // as an unknown id.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == apiSpecificationId && !s.IsDeleted, cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // SpecVersionId == null selects the working copy. Every entity query in this method uses
        // the same filter.
        var schemas = await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == apiSpecificationId && s.SpecVersionId == null && !s.IsDeleted)
            .ToListAsync(cancellationToken);

        // Each filtered Include drops soft-deleted parameters, responses and security links at
        // load time. A collection is included once per nested navigation, with the same filter
        // repeated on each chain, because EF Core needs a separate chain for every ThenInclude
        // branch. AsSplitQuery runs each include as its own SQL query instead of one wide join.
        // Ordering by Path and then Method fixes the order in which paths and operations are
        // emitted later.
        var endpoints = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Parameters.Where(p => !p.IsDeleted))
                .ThenInclude(p => p.Schema)
            .Include(e => e.Parameters.Where(p => !p.IsDeleted))
                .ThenInclude(p => p.ParameterComponent)
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb!.Schema)
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb!.RequestBodyComponent)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.ResponseComponent)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.ResponseHeaders)
                    .ThenInclude(rh => rh.HeaderComponent)
            .Include(e => e.SecuritySchemes.Where(s => !s.IsDeleted))
                .ThenInclude(s => s.SecuritySchemeComponent)
            .Where(e => e.ApiSpecificationId == apiSpecificationId && e.SpecVersionId == null && !e.IsDeleted)
            .AsSplitQuery()
            .OrderBy(e => e.Path)
            .ThenBy(e => e.Method)
            .ToListAsync(cancellationToken);

        // Folders feed two things: the folder-path map used for each operation's
        // x-qualetro-folder-path, and the x-qualetro-folders tree.
        var folders = await _dbContext.Folders
            .AsNoTracking()
            .Where(f => f.ApiSpecificationId == apiSpecificationId && f.SpecVersionId == null && !f.IsDeleted)
            .OrderBy(f => f.SortOrder)
            .ToListAsync(cancellationToken);

        // Stored tags provide names and descriptions for the document's root tag list.
        var endpointTags = await _dbContext.EndpointTags
            .AsNoTracking()
            .Where(t => t.ApiSpecificationId == apiSpecificationId && t.SpecVersionId == null && !t.IsDeleted)
            .ToListAsync(cancellationToken);

        // Response components bring their schema and header rows, including each header's
        // component, because BuildComponents emits their content and headers directly from these
        // navigations.
        var responseComponents = await _dbContext.ResponseComponents
            .AsNoTracking()
            .Include(rc => rc.Schema)
            .Include(rc => rc.ResponseHeaders)
                .ThenInclude(rh => rh.HeaderComponent)
            .Where(rc => rc.ApiSpecificationId == apiSpecificationId && rc.SpecVersionId == null && !rc.IsDeleted)
            .ToListAsync(cancellationToken);

        // Header components are emitted under components.headers; their Schema navigation allows a
        // $ref when the schema is in the deduplicated set.
        var headerComponents = await _dbContext.HeaderComponents
            .AsNoTracking()
            .Include(hc => hc.Schema)
            .Where(hc => hc.ApiSpecificationId == apiSpecificationId && hc.SpecVersionId == null && !hc.IsDeleted)
            .ToListAsync(cancellationToken);

        // Parameter components carry their Schema navigation for the same reason.
        var parameterComponents = await _dbContext.ParameterComponents
            .AsNoTracking()
            .Include(pc => pc.Schema)
            .Where(pc => pc.ApiSpecificationId == apiSpecificationId && pc.SpecVersionId == null && !pc.IsDeleted)
            .ToListAsync(cancellationToken);

        // Security scheme components need no navigations; their flows are stored as JSON text.
        var securitySchemeComponents = await _dbContext.SecuritySchemeComponents
            .AsNoTracking()
            .Where(sc => sc.ApiSpecificationId == apiSpecificationId && sc.SpecVersionId == null && !sc.IsDeleted)
            .ToListAsync(cancellationToken);

        // Request body components include their schema so BuildComponents can decide between a
        // $ref and inline JSON.
        var requestBodyComponents = await _dbContext.RequestBodyComponents
            .AsNoTracking()
            .Include(rbc => rbc.Schema)
            .Where(rbc => rbc.ApiSpecificationId == apiSpecificationId && rbc.SpecVersionId == null && !rbc.IsDeleted)
            .ToListAsync(cancellationToken);

        // Bulk-resolve headers per response for both global and grouped strategies.
        var resolvedHeadersByResponse = await _headerPolicyResolver
            .BulkResolveForSpecAsync(apiSpecificationId, cancellationToken);

        // Load shared components (SharedSchema + SharedResponse) if any are in use.
        var (sharedSchemas, sharedResponses) = await LoadSharedComponentsAsync(
            apiSpecificationId, null, cancellationToken);

        // Versioning uses the specification's own version string with no status and no sunset
        // date, so the working copy never receives x-deprecated.
        return InjectVersioningExtensions(
            BuildDocument(spec, schemas, endpoints, folders, endpointTags, responseComponents,
                parameterComponents, securitySchemeComponents, requestBodyComponents,
                headerComponents, outputFormat,
                resolvedHeadersByResponse, sharedSchemas, sharedResponses),
            spec.VersioningStrategy,
            spec.Version,
            versionStatus: null,
            sunsetAt: null,
            outputFormat);
    }

    /// <summary>
    /// Serializes a SpecVersion snapshot as an OpenAPI document in the requested format.
    /// </summary>
    public async Task<string> BuildDocumentForVersionAsync(
        long apiSpecificationId,
        long specVersionId,
        SpecificationFormat outputFormat,
        CancellationToken cancellationToken)
    {
        // Same existence check as BuildDocumentAsync; a version id alone is not enough to build a
        // document.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == apiSpecificationId && !s.IsDeleted, cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // From here on, every query selects rows of this specific version except the tag query.
        var schemas = await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == apiSpecificationId && s.SpecVersionId == specVersionId && !s.IsDeleted)
            .ToListAsync(cancellationToken);

        // The include tree matches the working-copy query and is only filtered by version instead
        // of by a null version id.
        var endpoints = await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Parameters.Where(p => !p.IsDeleted))
                .ThenInclude(p => p.Schema)
            .Include(e => e.Parameters.Where(p => !p.IsDeleted))
                .ThenInclude(p => p.ParameterComponent)
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb!.Schema)
            .Include(e => e.RequestBody)
                .ThenInclude(rb => rb!.RequestBodyComponent)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.Schema)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.ResponseComponent)
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
                .ThenInclude(r => r.ResponseHeaders)
                    .ThenInclude(rh => rh.HeaderComponent)
            .Include(e => e.SecuritySchemes.Where(s => !s.IsDeleted))
                .ThenInclude(s => s.SecuritySchemeComponent)
            .Where(e => e.ApiSpecificationId == apiSpecificationId && e.SpecVersionId == specVersionId && !e.IsDeleted)
            .AsSplitQuery()
            .OrderBy(e => e.Path)
            .ThenBy(e => e.Method)
            .ToListAsync(cancellationToken);

        // Folders of this version only. Working-copy folders are not mixed in, unlike tags.
        var folders = await _dbContext.Folders
            .AsNoTracking()
            .Where(f => f.ApiSpecificationId == apiSpecificationId && f.SpecVersionId == specVersionId && !f.IsDeleted)
            .OrderBy(f => f.SortOrder)
            .ToListAsync(cancellationToken);

        // Tags also accept working-copy rows, so tags defined there appear in the root tag list of
        // every version document.
        var endpointTags = await _dbContext.EndpointTags
            .AsNoTracking()
            .Where(t => t.ApiSpecificationId == apiSpecificationId && (t.SpecVersionId == specVersionId || t.SpecVersionId == null) && !t.IsDeleted)
            .ToListAsync(cancellationToken);

        // Each of the component queries below is scoped to this version alone.
        var responseComponents = await _dbContext.ResponseComponents
            .AsNoTracking()
            .Include(rc => rc.Schema)
            .Include(rc => rc.ResponseHeaders)
                .ThenInclude(rh => rh.HeaderComponent)
            .Where(rc => rc.ApiSpecificationId == apiSpecificationId && rc.SpecVersionId == specVersionId && !rc.IsDeleted)
            .ToListAsync(cancellationToken);

        var headerComponents = await _dbContext.HeaderComponents
            .AsNoTracking()
            .Include(hc => hc.Schema)
            .Where(hc => hc.ApiSpecificationId == apiSpecificationId && hc.SpecVersionId == specVersionId && !hc.IsDeleted)
            .ToListAsync(cancellationToken);

        var parameterComponents = await _dbContext.ParameterComponents
            .AsNoTracking()
            .Include(pc => pc.Schema)
            .Where(pc => pc.ApiSpecificationId == apiSpecificationId && pc.SpecVersionId == specVersionId && !pc.IsDeleted)
            .ToListAsync(cancellationToken);

        var securitySchemeComponents = await _dbContext.SecuritySchemeComponents
            .AsNoTracking()
            .Where(sc => sc.ApiSpecificationId == apiSpecificationId && sc.SpecVersionId == specVersionId && !sc.IsDeleted)
            .ToListAsync(cancellationToken);

        var requestBodyComponents = await _dbContext.RequestBodyComponents
            .AsNoTracking()
            .Include(rbc => rbc.Schema)
            .Where(rbc => rbc.ApiSpecificationId == apiSpecificationId && rbc.SpecVersionId == specVersionId && !rbc.IsDeleted)
            .ToListAsync(cancellationToken);

        // No header policy resolution for versioned documents — headers are already
        // denormalized per-response in the snapshot. Use empty resolution.
        var resolvedHeadersByResponse = new Dictionary<long, List<ResolvedHeaderDto>>();

        // Load shared components (SharedSchema + SharedResponse) if any are in use.
        var (sharedSchemas, sharedResponses) = await LoadSharedComponentsAsync(
            apiSpecificationId, specVersionId, cancellationToken);

        // With the empty header map, BuildResponses falls back to each response's own
        // ResponseHeaders rows or legacy Headers JSON.
        var serialized = BuildDocument(spec, schemas, endpoints, folders, endpointTags, responseComponents,
            parameterComponents, securitySchemeComponents, requestBodyComponents,
            headerComponents, outputFormat,
            resolvedHeadersByResponse, sharedSchemas, sharedResponses);

        // Inject versioning extension with versioned spec version and status
        var sv = await _dbContext.SpecVersions
            .AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == specVersionId && !v.IsDeleted, cancellationToken);
        // If the version row is missing or soft-deleted, the document is returned without
        // x-versioning, server prefix, version parameter or deprecated markers.
        if (sv is not null)
        {
            // The version's own number, status and sunset date are used here, so a Deprecated
            // version receives x-deprecated and, when set, x-sunset-date.
            return InjectVersioningExtensions(
                serialized,
                spec.VersioningStrategy,
                sv.VersionNumber,
                sv.Status,
                sv.SunsetAt,
                outputFormat);
        }

        return serialized;
    }

    /// <summary>
    /// Builds and serializes the OpenAPI document, then injects the folder hierarchy
    /// and path-level folder assignments as vendor extensions.
    /// </summary>
    private string BuildDocument(
        ApiSpecification spec,
        List<Schema> schemas,
        List<Endpoint> endpoints,
        List<Folder> folders,
        List<EndpointTag> endpointTags,
        List<ResponseComponent> responseComponents,
        List<ParameterComponent> parameterComponents,
        List<SecuritySchemeComponent> securitySchemeComponents,
        List<RequestBodyComponent> requestBodyComponents,
        List<HeaderComponent> headerComponents,
        SpecificationFormat outputFormat,
        Dictionary<long, List<ResolvedHeaderDto>>? resolvedHeadersByResponse,
        List<SharedSchema>? sharedSchemas = null,
        List<SharedResponse>? sharedResponses = null)
    {
        // Deduplication comes first because the id maps decide which references resolve. An entity
        // that points at a dropped duplicate id gets an inline definition, or none, instead of a
        // $ref.
        var deduplicatedSchemas = DeduplicateSchemas(schemas);
        // Each lookup keeps one component per name, so each name is written to components once.
        var responseComponentLookup = BuildResponseComponentLookup(responseComponents);
        var parameterComponentLookup = BuildParameterComponentLookup(parameterComponents);
        var requestBodyComponentLookup = BuildRequestBodyComponentLookup(requestBodyComponents);

        // Build folder path lookup: folderId → full folder path string
        var folderPathMap = BuildFolderPathMap(folders);
        // Folder paths per endpoint are computed from entities now but only written into the JSON
        // after serialization.
        var endpointFolderPaths = BuildEndpointFolderPaths(endpoints, folderPathMap);

        // Components are set on the document before the paths are built, so the security scheme
        // references created in BuildOperationSecurity are bound to a document that already holds
        // them. The deduplicated schema map is passed twice, as both schemaLookup and
        // allSchemaLookup.
        var document = new OpenApiDocument
        {
            Info = BuildInfo(spec),
            Servers = BuildServers(spec),
            Components = BuildComponents(deduplicatedSchemas, responseComponentLookup.Values.ToList(),
                parameterComponentLookup.Values.ToList(),
                securitySchemeComponents, requestBodyComponentLookup.Values.ToList(), headerComponents,
                deduplicatedSchemas, sharedSchemas, sharedResponses)
        };

        // The Tags property is set only when at least one tag exists and stays unset otherwise.
        var rootTags = BuildRootTags(endpointTags, endpoints);
        if (rootTags.Count > 0)
        {
            document.Tags = rootTags;
        }

        // Paths receive the same lookups as the components, so every $ref emitted in an operation
        // names an entry present in components.
        document.Paths = BuildPaths(document, endpoints, deduplicatedSchemas, responseComponentLookup,
            parameterComponentLookup, requestBodyComponentLookup, resolvedHeadersByResponse);

        // The serialized OpenAPI version comes from the specification. The extensions are added
        // afterwards by editing this text.
        var serialized = SerializeDocument(document, spec.OpenApiVersion, outputFormat);

        // Inject folder hierarchy and path-level folder assignments into the output
        if (folders.Count > 0)
        {
            // When there are no folders, the endpoint map is empty too, so skipping this step
            // loses nothing.
            serialized = InjectFolderExtensions(serialized, folders, endpointFolderPaths, outputFormat);
        }

        // The result still lacks versioning extensions; both public build methods add them
        // afterwards.
        return serialized;
    }

    /// <summary>
    /// Maps folder IDs to their full path strings by walking the parent chain.
    /// </summary>
    private static Dictionary<long, string> BuildFolderPathMap(List<Folder> folders)
    {
        // Result keys are folder ids; values are slash-joined names from the root down.
        var result = new Dictionary<long, string>();
        var folderById = folders.ToDictionary(f => f.Id);

        foreach (var folder in folders)
        {
            // Names are inserted at the front while climbing toward the root. Example: Orders
            // under Sales under Root gives Root/Sales/Orders.
            var pathParts = new List<string>();
            Folder? current = folder;
            while (current is not null)
            {
                pathParts.Insert(0, current.Name);
                // The climb stops at a folder without a parent id, or at one whose parent is not
                // in the loaded list. A deleted parent, or a parent outside this version,
                // therefore shortens the path at that point.
                current = current.ParentFolderId.HasValue && folderById.TryGetValue(current.ParentFolderId.Value, out var parent)
                    ? parent
                    : null;
            }
            // Each folder gets its own entry, so both leaf and intermediate folders can be looked
            // up.
            result[folder.Id] = string.Join("/", pathParts);
        }

        return result;
    }

    /// <summary>
    /// Maps "{method}:{path}" keys to their folder path strings for path-level injection.
    /// </summary>
    private static Dictionary<string, string> BuildEndpointFolderPaths(
        List<Endpoint> endpoints,
        Dictionary<long, string> folderPathMap)
    {
        // Keys ignore case, so the lowercased enum method matches the method property names
        // written in the serialized JSON.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var endpoint in endpoints)
        {
            // Endpoints without a folder, or whose folder is not in the map, get no entry and
            // therefore no extension.
            if (endpoint.FolderId.HasValue && folderPathMap.TryGetValue(endpoint.FolderId.Value, out var folderPath))
            {
                // Example: a Get endpoint at /orders/{id} gives the key "get:/orders/{id}".
                // InjectPathExtensions builds the same shape from the JSON path and the method
                // name.
                var key = $"{endpoint.Method.ToString().ToLowerInvariant()}:{endpoint.Path}";
                // When two endpoints give the same key, the later one in the list replaces the
                // earlier.
                result[key] = folderPath;
            }
        }

        return result;
    }

    /// <summary>
    /// Post-serialization injection of x-qualetro-folders and x-qualetro-folder-path
    /// vendor extensions into an OpenAPI document JSON string.
    /// </summary>
    private static string InjectFolderExtensions(
        string serialized,
        List<Folder> folders,
        Dictionary<string, string> endpointFolderPaths,
        SpecificationFormat outputFormat)
    {
        // Only needed for JSON documents — YAML injection would require different handling
        if (outputFormat != SpecificationFormat.Json)
            return serialized;

        // Every step inside the try works on a full parse of the document; any exception returns
        // the input unchanged.
        try
        {
            // JsonDocument is read-only, so the document is re-emitted property by property into a
            // new buffer instead of being edited in place.
            using var doc = System.Text.Json.JsonDocument.Parse(serialized);
            using var ms = new MemoryStream();
            // The inner using block ends the writer before the buffer is read below, so the output
            // is complete.
            using (var writer = new System.Text.Json.Utf8JsonWriter(ms, new System.Text.Json.JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                // Root properties keep their original order; only the paths value is rewritten.
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Name == "paths")
                    {
                        writer.WritePropertyName("paths");
                        InjectPathExtensions(writer, prop.Value, endpointFolderPaths);
                    }
                    else
                    {
                        // Every other root property is copied verbatim, including its nested
                        // content.
                        prop.WriteTo(writer);
                    }
                }

                // Write x-qualetro-folders at the root level
                writer.WritePropertyName("x-qualetro-folders");
                // The folder tree is appended after all original root properties, so it is the
                // last key of the output.
                WriteFolderHierarchy(writer, folders);

                // Closes the root object that was opened before the loop.
                writer.WriteEndObject();
                writer.Flush();
            }

            // Utf8JsonWriter writes UTF-8 bytes, so the buffer is decoded back to a string.
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        catch
        {
            // If JSON manipulation fails, return original serialized content
            return serialized;
        }
    }

    /// <summary>
    /// Walks paths JSON and adds x-qualetro-folder-path to operation objects
    /// that have a mapped folder path.
    /// </summary>
    private static void InjectPathExtensions(
        System.Text.Json.Utf8JsonWriter writer,
        System.Text.Json.JsonElement pathsElement,
        Dictionary<string, string> endpointFolderPaths)
    {
        // HTTP method names to recognize as operation properties
        var httpMethods = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "get", "post", "put", "patch", "delete", "head", "options", "trace" };

        // The paths object is rebuilt so that individual operation objects can receive an extra
        // property.
        writer.WriteStartObject();
        foreach (var pathProp in pathsElement.EnumerateObject())
        {
            var pathName = pathProp.Name;
            writer.WritePropertyName(pathName);
            // Each path item is reopened as an object, and its members are copied one by one.
            writer.WriteStartObject();

            // Members of a path item that are not operations, such as parameters or summary, reach
            // the plain copy at the end of the loop.
            foreach (var opProp in pathProp.Value.EnumerateObject())
            {
                var opName = opProp.Name;

                // Only object values under an HTTP method name are treated as operations.
                if (httpMethods.Contains(opName) && opProp.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // The key uses the names exactly as serialized. It matches an entry only when
                    // the JSON path string equals Endpoint.Path.
                    var key = $"{opName}:{pathName}";
                    if (endpointFolderPaths.TryGetValue(key, out var folderPath))
                    {
                        // Rewritten operations keep all their original members, in their original
                        // order.
                        writer.WritePropertyName(opName);
                        writer.WriteStartObject();
                        foreach (var innerProp in opProp.Value.EnumerateObject())
                        {
                            innerProp.WriteTo(writer);
                        }
                        // Written after the operation's own properties, so an existing
                        // x-qualetro-folder-path in the operation would produce a duplicate key.
                        writer.WriteString("x-qualetro-folder-path", folderPath);
                        writer.WriteEndObject();
                        // continue skips the plain copy, so each operation is written only once.
                        continue;
                    }
                }

                // Non-operation members, and operations that have no folder, are copied unchanged.
                opProp.WriteTo(writer);
            }

            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes the folder hierarchy as a nested JSON array.
    /// </summary>
    private static void WriteFolderHierarchy(System.Text.Json.Utf8JsonWriter writer, List<Folder> folders)
    {
        // Top-level folders are those without a parent id, ordered by SortOrder.
        var rootFolders = folders.Where(f => !f.ParentFolderId.HasValue).OrderBy(f => f.SortOrder).ToList();
        // Children are grouped by parent id and each group is sorted by SortOrder, so siblings at
        // every level follow SortOrder whatever order the input had.
        var foldersByParent = folders
            .Where(f => f.ParentFolderId.HasValue)
            .GroupBy(f => f.ParentFolderId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(f => f.SortOrder).ToList());

        // Output shape: [{"name":"Sales","children":[{"name":"Orders","children":[]}]}].
        writer.WriteStartArray();
        foreach (var root in rootFolders)
        {
            WriteFolderNode(writer, root, foldersByParent);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Recursively writes a folder node and its children.
    /// </summary>
    private static void WriteFolderNode(
        System.Text.Json.Utf8JsonWriter writer,
        Folder folder,
        Dictionary<long, List<Folder>> foldersByParent)
    {
        // Every node has a children array, empty for a leaf, so the node shape is the same at
        // every depth.
        writer.WriteStartObject();
        writer.WriteString("name", folder.Name);
        writer.WritePropertyName("children");
        writer.WriteStartArray();

        // Recursion depth equals the nesting depth of the folders.
        if (foldersByParent.TryGetValue(folder.Id, out var children))
        {
            foreach (var child in children)
            {
                WriteFolderNode(writer, child, foldersByParent);
            }
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Post-serialization injection of x-versioning metadata and strategy-based features.
    /// Handles: URL path prefixing (Url strategy), version parameters (Header/Query strategies),
    /// and deprecated metadata (when version status is Deprecated).
    /// </summary>
    private static string InjectVersioningExtensions(
        string serialized,
        VersioningStrategy? strategy,
        string specVersion,
        VersionStatus? versionStatus,
        DateTime? sunsetAt,
        SpecificationFormat outputFormat)
    {
        // Without a strategy there is nothing to add, unless the version is Deprecated; in that
        // case only step 4 below does any work.
        if (strategy is null && versionStatus != VersionStatus.Deprecated)
            return serialized;

        // Only needed for JSON documents
        if (outputFormat != SpecificationFormat.Json)
            return serialized;

        try
        {
            // A document whose root is not a JSON object is returned unchanged.
            var root = System.Text.Json.Nodes.JsonNode.Parse(serialized) as System.Text.Json.Nodes.JsonObject;
            if (root is null)
                return serialized;

            // info may be absent. Steps 1 and 4 then do nothing, while steps 2 and 3 still run.
            var info = root["info"] as System.Text.Json.Nodes.JsonObject;

            // 1. Inject x-versioning extension in the info object
            if (strategy is not null && info is not null)
            {
                // The strategy type is camel-cased from its enum name, so UrlPath becomes
                // "urlPath".
                var versioningObj = new System.Text.Json.Nodes.JsonObject
                {
                    ["strategy"] = System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(strategy.StrategyType.ToString()),
                    ["parameterName"] = strategy.ParameterName,
                    ["strictMode"] = strategy.StrictMode,
                };

                // urlPattern is written only when the strategy has one.
                if (strategy.UrlPattern is not null)
                    versioningObj["urlPattern"] = strategy.UrlPattern;

                // Any x-versioning already present in info is replaced.
                info["x-versioning"] = versioningObj;
            }

            // 2. For URL strategy: prefix API path with version pattern
            if (strategy?.StrategyType == VersioningStrategyType.UrlPath)
            {
                // Only servers present in the document are prefixed. A specification without a
                // ServerUrl has no server entries to change.
                var servers = root["servers"] as System.Text.Json.Nodes.JsonArray;
                if (servers is not null)
                {
                    // Without a pattern, the major version alone forms the prefix.
                    var urlPattern = strategy.UrlPattern ?? "/v{major}";
                    // Example: the default pattern with version "2.0" gives "/v2".
                    var prefix = ResolveVersionPrefix(urlPattern, specVersion);
                    foreach (var server in servers)
                    {
                        if (server is not System.Text.Json.Nodes.JsonObject serverObj)
                            continue;
                        if (serverObj["url"] is not System.Text.Json.Nodes.JsonValue urlValue)
                            continue;
                        // A url that is not a JSON string makes GetValue throw, and the catch
                        // below returns the whole document unedited.
                        var urlStr = urlValue.GetValue<string>();
                        // A URL that already contains the prefix anywhere is left alone, so a
                        // document that already has the prefix does not get it twice.
                        if (!string.IsNullOrEmpty(urlStr) && !urlStr.Contains(prefix))
                        {
                            // Example: url "/base/" with prefix "/v2" becomes "/base/v2"; trimming
                            // the slash avoids "//v2".
                            serverObj["url"] = urlStr.TrimEnd('/') + prefix;
                        }
                    }
                }
            }

            // 3. For Header/Query strategy: inject version parameter in components
            if (strategy is not null && (strategy.StrategyType == VersioningStrategyType.Header
                                       || strategy.StrategyType == VersioningStrategyType.QueryParam))
            {
                // The components and parameters objects are created when missing, so the parameter
                // can always be added.
                var components = root["components"] as System.Text.Json.Nodes.JsonObject;
                if (components is null)
                {
                    components = new System.Text.Json.Nodes.JsonObject();
                    root["components"] = components;
                }
                var parameters = components["parameters"] as System.Text.Json.Nodes.JsonObject;
                if (parameters is null)
                {
                    parameters = new System.Text.Json.Nodes.JsonObject();
                    components["parameters"] = parameters;
                }

                // Query is used for every strategy here that is not Header, which in this branch
                // means QueryParam.
                var isHeader = strategy.StrategyType == VersioningStrategyType.Header;
                var location = isHeader ? "header" : "query";
                var paramName = strategy.ParameterName;

                // The parameter is keyed and named by ParameterName and replaces any parameter
                // component with that name. It is required only in strict mode, and its default is
                // the document's version string.
                parameters[paramName] = new System.Text.Json.Nodes.JsonObject
                {
                    ["name"] = paramName,
                    ["in"] = location,
                    ["required"] = strategy.StrictMode,
                    ["description"] = $"API version ({location}-based versioning)",
                    ["schema"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["default"] = specVersion
                    }
                };
            }

            // 4. For Deprecated version: inject x-deprecated and x-sunset-date in info
            if (versionStatus == VersionStatus.Deprecated && info is not null)
            {
                // x-deprecated is set only for a Deprecated status; the working copy never passes
                // one.
                info["x-deprecated"] = true;
                if (sunsetAt.HasValue)
                {
                    // Date only, formatted as yyyy-MM-dd; the time of day is dropped.
                    info["x-sunset-date"] = sunsetAt.Value.ToString("yyyy-MM-dd");
                }
            }

            // Untouched members keep their order; keys added here go after the existing ones in
            // their object.
            return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            // If JSON manipulation fails, return original serialized content
            return serialized;
        }
    }

    /// <summary>
    /// Resolves a URL pattern (e.g., "/api/v{major}") by replacing version placeholders.
    /// </summary>
    private static string ResolveVersionPrefix(string urlPattern, string versionNumber)
    {
        // Example: "/api/v{major}.{minor}" with "2.1.0" gives "/api/v2.1".
        var parts = versionNumber.Split('.');
        var result = urlPattern;
        // Split always yields at least one part, so {major} is always replaced. A placeholder with
        // no matching part, such as {patch} with version "2.1", stays in the text as written.
        if (parts.Length > 0) result = result.Replace("{major}", parts[0]);
        if (parts.Length > 1) result = result.Replace("{minor}", parts[1]);
        if (parts.Length > 2) result = result.Replace("{patch}", parts[2]);
        return result;
    }

    // ─── Lookup builders ───────────────────────────────────────────────────────

    private static Dictionary<long, ResponseComponent> BuildResponseComponentLookup(List<ResponseComponent> responseComponents)
    {
        // Keeps one component per name, compared without case, choosing the earliest CreatedAt.
        // Example: "NotFound" created first and "notfound" created later leaves only the first;
        // references to the second id then fall back to inline definitions.
        var lookupById = new Dictionary<long, ResponseComponent>();
        // The name index only detects duplicates and is not returned.
        var lookupByName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // OrderBy is stable, so components with equal CreatedAt keep their load order and the
        // first loaded one wins.
        foreach (var rc in responseComponents.OrderBy(r => r.CreatedAt))
        {
            if (!lookupByName.ContainsKey(rc.Name))
            {
                lookupByName[rc.Name] = rc.Id;
                lookupById[rc.Id] = rc;
            }
        }

        return lookupById;
    }

    /// <summary>
    /// Uses the same earliest-wins, case-insensitive name rule as the response lookup, applied to
    /// parameter components.
    /// </summary>
    private static Dictionary<long, ParameterComponent> BuildParameterComponentLookup(List<ParameterComponent> parameterComponents)
    {
        var lookupById = new Dictionary<long, ParameterComponent>();
        var lookupByName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        foreach (var pc in parameterComponents.OrderBy(p => p.CreatedAt))
        {
            if (!lookupByName.ContainsKey(pc.Name))
            {
                lookupByName[pc.Name] = pc.Id;
                lookupById[pc.Id] = pc;
            }
        }

        return lookupById;
    }

    /// <summary>
    /// Uses the same earliest-wins, case-insensitive name rule, applied to request body components.
    /// </summary>
    private static Dictionary<long, RequestBodyComponent> BuildRequestBodyComponentLookup(List<RequestBodyComponent> requestBodyComponents)
    {
        var lookupById = new Dictionary<long, RequestBodyComponent>();
        var lookupByName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        foreach (var rbc in requestBodyComponents.OrderBy(r => r.CreatedAt))
        {
            if (!lookupByName.ContainsKey(rbc.Name))
            {
                lookupByName[rbc.Name] = rbc.Id;
                lookupById[rbc.Id] = rbc;
            }
        }

        return lookupById;
    }

    /// <summary>
    /// Uses the same earliest-wins rule for schemas. Only the surviving schemas are emitted under
    /// components.schemas or can become $ref targets.
    /// </summary>
    private static Dictionary<long, Schema> DeduplicateSchemas(List<Schema> schemas)
    {
        var lookupById = new Dictionary<long, Schema>();
        var lookupByName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        foreach (var s in schemas.OrderBy(s => s.CreatedAt))
        {
            if (!lookupByName.ContainsKey(s.Name))
            {
                lookupByName[s.Name] = s.Id;
                lookupById[s.Id] = s;
            }
        }

        return lookupById;
    }

    // ─── Document structure builders ───────────────────────────────────────────

    private static OpenApiInfo BuildInfo(ApiSpecification spec)
    {
        // Title, version and description are copied as stored; nothing is defaulted.
        var info = new OpenApiInfo
        {
            Title = spec.Name,
            Version = spec.Version,
            Description = spec.Description
        };

        // Only an email is carried into contact; without one the contact object is left out.
        if (!string.IsNullOrEmpty(spec.ContactEmail))
        {
            info.Contact = new OpenApiContact { Email = spec.ContactEmail };
        }

        if (!string.IsNullOrEmpty(spec.LicenseIdentifier))
        {
            // The license identifier is written as the license name.
            info.License = new OpenApiLicense { Name = spec.LicenseIdentifier };
        }

        return info;
    }

    /// <summary>
    /// Returns at most one server, taken from the specification's ServerUrl; with no URL the list
    /// is empty.
    /// </summary>
    private static List<OpenApiServer> BuildServers(ApiSpecification spec)
    {
        if (string.IsNullOrEmpty(spec.ServerUrl))
        {
            return [];
        }

        return [new OpenApiServer { Url = spec.ServerUrl }];
    }

    /// <summary>
    /// Builds one path item per distinct path string and places each endpoint's operation on it
    /// under its HTTP method.
    /// </summary>
    private OpenApiPaths BuildPaths(
        OpenApiDocument document,
        List<Endpoint> endpoints,
        Dictionary<long, Schema> schemaLookup,
        Dictionary<long, ResponseComponent> responseComponentLookup,
        Dictionary<long, ParameterComponent> parameterComponentLookup,
        Dictionary<long, RequestBodyComponent> requestBodyComponentLookup,
        Dictionary<long, List<ResolvedHeaderDto>>? resolvedHeadersByResponse)
    {
        var paths = new OpenApiPaths();

        // Group endpoints by path
        var endpointsByPath = endpoints.GroupBy(e => e.Path);

        // GroupBy keeps the order of first appearance, so paths come out in the Path order of the
        // endpoint query.
        foreach (var pathGroup in endpointsByPath)
        {
            var pathItem = new OpenApiPathItem();

            foreach (var endpoint in pathGroup)
            {
                var operation = BuildOperation(document, endpoint, schemaLookup,
                    responseComponentLookup, parameterComponentLookup, requestBodyComponentLookup, resolvedHeadersByResponse);
                // Two endpoints with the same path and method share one slot; the later one
                // replaces the earlier.
                SetOperationOnPathItem(pathItem, endpoint.Method, operation);
            }

            // Path strings are used as keys exactly as stored.
            paths[pathGroup.Key] = pathItem;
        }

        return paths;
    }

    /// <summary>
    /// Assembles one operation from the endpoint's scalar fields and delegates tags, parameters,
    /// responses, request body and security to the helpers below.
    /// </summary>
    private OpenApiOperation BuildOperation(
        OpenApiDocument document,
        Endpoint endpoint,
        Dictionary<long, Schema> schemaLookup,
        Dictionary<long, ResponseComponent> responseComponentLookup,
        Dictionary<long, ParameterComponent> parameterComponentLookup,
        Dictionary<long, RequestBodyComponent> requestBodyComponentLookup,
        Dictionary<long, List<ResolvedHeaderDto>>? resolvedHeadersByResponse)
    {
        // Tags are references parsed from the endpoint's Tags JSON; BuildRootTags emits matching
        // definitions at the root.
        var operation = new OpenApiOperation
        {
            Summary = endpoint.Summary,
            Description = endpoint.Description,
            OperationId = endpoint.OperationId,
            Deprecated = endpoint.IsDeprecated,
            Tags = ParseTags(endpoint.Tags),
            Parameters = BuildParameters(endpoint.Parameters, schemaLookup, parameterComponentLookup),
            Responses = BuildResponses(endpoint.Responses, schemaLookup, responseComponentLookup,
                resolvedHeadersByResponse)
        };

        // RequestBody is loaded without a deletion filter, so a soft-deleted body is skipped here.
        if (endpoint.RequestBody is not null && !endpoint.RequestBody.IsDeleted)
        {
            operation.RequestBody = BuildRequestBody(endpoint.RequestBody, schemaLookup, requestBodyComponentLookup);
        }

        // Security is attached only when at least one live scheme remains.
        var operationSecurity = BuildOperationSecurity(document, endpoint.SecuritySchemes);
        if (operationSecurity is not null)
        {
            operation.Security = operationSecurity;
        }

        return operation;
    }

    /// <summary>
    /// Combines the endpoint's live scheme links into at most one security requirement that
    /// references schemes by component name.
    /// </summary>
    private static List<OpenApiSecurityRequirement>? BuildOperationSecurity(
        OpenApiDocument document,
        IReadOnlyCollection<EndpointSecurityScheme> securitySchemes)
    {
        // A link counts only when both it and its component are live. SortOrder fixes the key
        // order inside the requirement.
        var enforcedSchemes = securitySchemes
            .Where(s => !s.IsDeleted && s.SecuritySchemeComponent is not null && !s.SecuritySchemeComponent.IsDeleted)
            .OrderBy(s => s.SortOrder)
            .ToList();

        // Returns null rather than an empty list, so the caller leaves Security unset.
        if (enforcedSchemes.Count == 0)
        {
            return null;
        }

        // This app currently stores one mixed join row per endpoint + scheme.
        // Emit one combined requirement so multiple schemes stay AND-semantic.
        var requirement = new OpenApiSecurityRequirement();
        foreach (var securityScheme in enforcedSchemes)
        {
            // The reference is by component name, which matches the components.securitySchemes key
            // written in BuildComponents.
            var schemeReference = new OpenApiSecuritySchemeReference(securityScheme.SecuritySchemeComponent!.Name, document);
            // Example: bearerAuth with no scopes and oauth with ["read"] give one requirement
            // {bearerAuth: [], oauth: ["read"]}.
            requirement[schemeReference] = ParseScopes(securityScheme.Scopes);
        }

        return [requirement];
    }

    /// <summary>
    /// Reads a scheme link's scope list; blank input gives an empty list.
    /// </summary>
    private static List<string> ParseScopes(string? scopesJson)
    {
        if (string.IsNullOrWhiteSpace(scopesJson))
        {
            return [];
        }

        try
        {
            // Expects a JSON array of strings such as ["read","write"]; a JSON null gives an empty
            // list.
            return System.Text.Json.JsonSerializer.Deserialize<List<string>>(scopesJson) ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed scope JSON gives no scopes instead of stopping the document build.
            return [];
        }
    }

    /// <summary>
    /// Emits parameters in SortOrder, each either as a reference to a parameter component or as an
    /// inline definition.
    /// </summary>
    private List<IOpenApiParameter> BuildParameters(
        IEnumerable<EndpointParameter> parameters,
        Dictionary<long, Schema> schemaLookup,
        Dictionary<long, ParameterComponent> parameterComponentLookup)
    {
        // The IsDeleted check repeats the include filter, so the rule also holds for a collection
        // loaded without it.
        return parameters
            .Where(p => !p.IsDeleted)
            .OrderBy(p => p.SortOrder)
            .Select(p =>
            {
                // A component reference is used only when the component survived deduplication;
                // otherwise the row's own fields are emitted inline.
                if (p.ParameterComponentId.HasValue && parameterComponentLookup.TryGetValue(p.ParameterComponentId.Value, out var paramComponent))
                {
                    // The reference is by component name, which is the components.parameters key.
                    return (IOpenApiParameter)new OpenApiParameterReference(paramComponent.Name);
                }

                return new OpenApiParameter
                {
                    Name = p.Name,
                    In = MapParameterLocation(p.In),
                    Required = p.Required,
                    Description = p.Description,
                    Deprecated = p.IsDeprecated,
                    Schema = BuildParameterSchema(p, schemaLookup)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Decides the schema of an inline parameter, trying three sources in order.
    /// </summary>
    private IOpenApiSchema BuildParameterSchema(EndpointParameter parameter, Dictionary<long, Schema> schemaLookup)
    {
        // Precedence: a linked schema becomes a $ref, then inline SchemaJson is used, then a
        // schema built from SchemaType.
        if (parameter.SchemaId.HasValue && schemaLookup.TryGetValue(parameter.SchemaId.Value, out var schema))
        {
            return new OpenApiSchemaReference(schema.Name);
        }

        if (!string.IsNullOrEmpty(parameter.SchemaJson))
        {
            // SchemaJson that fails to parse, or that parses to a $ref, is not an OpenApiSchema
            // and falls through to the fallback below.
            var parsedSchema = ParseJsonSchema(parameter.SchemaJson);
            if (parsedSchema is OpenApiSchema parsedOpenApiSchema)
            {
                // Augment with entity fields if not already set in the parsed schema
                if (parsedOpenApiSchema.Type is null)
                {
                    // Entity fields only fill gaps; values already in the JSON win. Example:
                    // SchemaJson {"format":"uuid"} with SchemaType String and SchemaFormat "int64"
                    // keeps uuid and gains type string.
                    parsedOpenApiSchema.Type = MapSchemaType(parameter.SchemaType);
                }

                if (parsedOpenApiSchema.Format is null && !string.IsNullOrEmpty(parameter.SchemaFormat))
                {
                    parsedOpenApiSchema.Format = parameter.SchemaFormat;
                }

                if (parsedOpenApiSchema.Example is null && !string.IsNullOrEmpty(parameter.Example))
                {
                    // Example and default text go through ParseJsonNode, so text that is not JSON
                    // is kept as a string value.
                    parsedOpenApiSchema.Example = ParseJsonNode(parameter.Example);
                }

                if (parsedOpenApiSchema.Default is null && !string.IsNullOrEmpty(parameter.DefaultValue))
                {
                    parsedOpenApiSchema.Default = ParseJsonNode(parameter.DefaultValue);
                }

                return parsedOpenApiSchema;
            }
        }

        // The fallback is built from the parameter's own type, format, example and default
        // columns.
        var fallbackSchema = new OpenApiSchema
        {
            Type = MapSchemaType(parameter.SchemaType)
        };

        if (!string.IsNullOrEmpty(parameter.SchemaFormat))
        {
            fallbackSchema.Format = parameter.SchemaFormat;
        }

        if (!string.IsNullOrEmpty(parameter.Example))
        {
            fallbackSchema.Example = ParseJsonNode(parameter.Example);
        }

        if (!string.IsNullOrEmpty(parameter.DefaultValue))
        {
            fallbackSchema.Default = ParseJsonNode(parameter.DefaultValue);
        }

        return fallbackSchema;
    }

    /// <summary>
    /// Gives a reference when the body links to a surviving request body component, otherwise an
    /// inline body with a single media type.
    /// </summary>
    private IOpenApiRequestBody BuildRequestBody(EndpointRequestBody requestBody, Dictionary<long, Schema> schemaLookup, Dictionary<long, RequestBodyComponent> requestBodyComponentLookup)
    {
        if (requestBody.RequestBodyComponentId.HasValue && requestBodyComponentLookup.TryGetValue(requestBody.RequestBodyComponentId.Value, out var rbc))
        {
            return new OpenApiRequestBodyReference(rbc.Name);
        }

        // The content map has one entry, keyed by ContentType. Its schema may be null when there
        // is neither a live schema nor SchemaJson.
        return new OpenApiRequestBody
        {
            Required = requestBody.Required,
            Description = requestBody.Description,
            Content = new Dictionary<string, OpenApiMediaType>
            {
                [requestBody.ContentType] = new()
                {
                    Schema = BuildSchemaForBody(requestBody.SchemaId, requestBody.SchemaJson, schemaLookup),
                    Example = !string.IsNullOrEmpty(requestBody.Example) ? ParseJsonNode(requestBody.Example) : null
                }
            }
        };
    }

    /// <summary>
    /// Builds the status-code map of one operation, choosing per response between a component
    /// reference and an inline definition.
    /// </summary>
    private OpenApiResponses BuildResponses(
        IEnumerable<EndpointResponse> responses,
        Dictionary<long, Schema> schemaLookup,
        Dictionary<long, ResponseComponent> responseComponentLookup,
        Dictionary<long, List<ResolvedHeaderDto>>? resolvedHeadersByResponse)
    {
        var openApiResponses = new OpenApiResponses();

        // Ordered numerically by status code, so 200 comes before 404 in the output.
        foreach (var response in responses.Where(r => !r.IsDeleted).OrderBy(r => r.StatusCode))
        {
            // Status codes become string keys, for example 404 gives "404".
            var responseKey = response.StatusCode.ToString();

            // A surviving response component replaces the whole inline definition, including its
            // headers.
            if (response.ResponseComponentId.HasValue && responseComponentLookup.TryGetValue(response.ResponseComponentId.Value, out var rc))
            {
                openApiResponses[responseKey] = new OpenApiResponseReference(rc.Name);
                continue;
            }

            // A missing description gets a standard phrase for the status code, for example 404
            // gives "Not Found".
            var openApiResponse = new OpenApiResponse
            {
                Description = response.Description ?? GetDefaultDescription(response.StatusCode)
            };

            // Content is added only when a schema resolves, so a response with an example but no
            // schema has no content.
            var schema = BuildSchemaForBody(response.SchemaId, response.SchemaJson, schemaLookup);
            if (schema is not null)
            {
                openApiResponse.Content = new Dictionary<string, OpenApiMediaType>
                {
                    [response.ContentType] = new()
                    {
                        Schema = schema,
                        Example = !string.IsNullOrEmpty(response.Example) ? ParseJsonNode(response.Example) : null
                    }
                };
            }

            // Use resolved per-endpoint headers when available (global or grouped policy),
            // otherwise fall back to per-operation denormalized headers and legacy JSON.
            if (resolvedHeadersByResponse is not null
                && resolvedHeadersByResponse.TryGetValue(response.Id, out var resolvedHeaders)
                && resolvedHeaders.Count > 0)
            {
                // Resolved headers are used only when the list for this response is non-empty;
                // versioned builds always pass an empty map and take the else branch.
                var headers = BuildHeadersFromResolved(resolvedHeaders);
                if (headers is not null)
                    openApiResponse.Headers = headers;
            }
            else
            {
                // Header rows are used first and legacy Headers JSON only when there are no rows.
                var headers = BuildResponseHeaders(response.ResponseHeaders, response.Headers);
                if (headers is not null)
                    openApiResponse.Headers = headers;
            }

            openApiResponses[responseKey] = openApiResponse;
        }

        // Ensure there's at least a default response
        if (openApiResponses.Count == 0)
        {
            // When all responses were deleted or none exist, a 200 entry is added so the responses
            // object is never empty.
            openApiResponses["200"] = new OpenApiResponse
            {
                Description = "Successful response"
            };
        }

        return openApiResponses;
    }

    /// <summary>
    /// Resolves a body schema for an endpoint request or response, giving a $ref to a surviving
    /// schema, parsed SchemaJson, or null.
    /// </summary>
    private IOpenApiSchema? BuildSchemaForBody(long? schemaId, string? schemaJson, Dictionary<long, Schema> schemaLookup)
    {
        if (schemaId.HasValue && schemaLookup.TryGetValue(schemaId.Value, out var schema))
        {
            return new OpenApiSchemaReference(schema.Name);
        }

        if (!string.IsNullOrEmpty(schemaJson))
        {
            // Returns null when SchemaJson does not parse, and the caller then omits content.
            return ParseJsonSchema(schemaJson);
        }

        return null;
    }

    /// <summary>
    /// Builds every components section from the loaded lists. Each section is created only when it
    /// has entries.
    /// </summary>
    private static OpenApiComponents BuildComponents(
        Dictionary<long, Schema> schemaLookup,
        List<ResponseComponent> responseComponents,
        List<ParameterComponent> parameterComponents,
        List<SecuritySchemeComponent> securitySchemeComponents,
        List<RequestBodyComponent> requestBodyComponents,
        List<HeaderComponent> headerComponents,
        Dictionary<long, Schema> allSchemaLookup,
        List<SharedSchema>? sharedSchemas = null,
        List<SharedResponse>? sharedResponses = null)
    {
        // Sections that stay unset are left out of the serialized components object.
        var components = new OpenApiComponents();

        // Schemas
        if (schemaLookup.Count > 0 || (sharedSchemas?.Count ?? 0) > 0)
        {
            // Created when there are local or shared schemas, so a specification with neither has
            // no schemas section.
            components.Schemas = new Dictionary<string, IOpenApiSchema>();

            // Shared schemas — emitted first so local schemas can reference them
            if (sharedSchemas is not null)
            {
                foreach (var sharedSchema in sharedSchemas)
                {
                    // A shared schema whose JSON does not parse is left out of the output.
                    var parsed = ParseJsonSchema(sharedSchema.JsonSchema);
                    if (parsed is not null)
                    {
                        ApplyEntityDescription(parsed, sharedSchema.Description);
                        // Shared schemas are keyed by their own name in the same dictionary as
                        // local schemas.
                        components.Schemas[sharedSchema.Name] = parsed;
                    }
                }
            }

            // Local schemas are written after shared ones through the same indexer, so a local
            // schema with a shared schema's name replaces it.
            foreach (var schema in schemaLookup.Values)
            {
                var parsed = ParseJsonSchema(schema.JsonSchema);
                if (parsed is not null)
                {
                    ApplyEntityDescription(parsed, schema.Description);
                    components.Schemas[schema.Name] = parsed;
                }
            }
        }

        // Response components
        // Shared responses are merged into the same Responses dictionary.
        if (responseComponents.Count > 0 || (sharedResponses?.Count ?? 0) > 0)
        {
            // Shared and local responses share one dictionary, so the same name rule applies: a
            // local response replaces a shared one with that name.
            components.Responses = new Dictionary<string, IOpenApiResponse>();

            // Shared responses — emitted first
            if (sharedResponses is not null)
            {
                foreach (var sharedResponse in sharedResponses)
                {
                    // A missing description becomes "Response".
                    var openApiResponse = new OpenApiResponse
                    {
                        Description = sharedResponse.Description ?? "Response"
                    };

                    // A shared response with absent or unparseable schema JSON is still emitted,
                    // but without content.
                    if (!string.IsNullOrEmpty(sharedResponse.SchemaJson))
                    {
                        var schema = ParseJsonSchema(sharedResponse.SchemaJson);
                        if (schema is not null)
                        {
                            openApiResponse.Content = new Dictionary<string, OpenApiMediaType>
                            {
                                [sharedResponse.ContentType] = new()
                                {
                                    Schema = schema,
                                    Example = !string.IsNullOrEmpty(sharedResponse.Example) ? ParseJsonNode(sharedResponse.Example) : null
                                }
                            };
                        }
                    }

                    components.Responses[sharedResponse.Name] = openApiResponse;
                }
            }

            // Response components resolve schemas through allSchemaLookup, which BuildDocument
            // fills with the same deduplicated map as schemaLookup.
            foreach (var rc in responseComponents)
            {
                var openApiResponse = new OpenApiResponse
                {
                    Description = rc.Description ?? "Response"
                };

                var schema = BuildSchemaForComponentBody(rc.SchemaId, rc.SchemaJson, allSchemaLookup);
                if (schema is not null)
                {
                    openApiResponse.Content = new Dictionary<string, OpenApiMediaType>
                    {
                        [rc.ContentType] = new()
                        {
                            Schema = schema,
                            Example = !string.IsNullOrEmpty(rc.Example) ? ParseJsonNode(rc.Example) : null
                        }
                    };
                }

                // Component headers come only from the component's own header rows or legacy JSON;
                // header policies are not applied here.
                var headers = BuildResponseHeaders(rc.ResponseHeaders, rc.Headers);
                if (headers is not null)
                    openApiResponse.Headers = headers;

                components.Responses[rc.Name] = openApiResponse;
            }
        }

        // Parameter components
        if (parameterComponents.Count > 0)
        {
            // Each parameter component is keyed by its name, which is also written as the
            // parameter's name.
            components.Parameters = new Dictionary<string, IOpenApiParameter>();
            foreach (var pc in parameterComponents)
            {
                // Unlike inline parameters, components never read SchemaJson; see
                // BuildParameterComponentSchema.
                var param = new OpenApiParameter
                {
                    Name = pc.Name,
                    In = MapParameterLocation(pc.In),
                    Required = pc.Required,
                    Description = pc.Description,
                    Deprecated = pc.IsDeprecated,
                    Schema = BuildParameterComponentSchema(pc, allSchemaLookup)
                };

                components.Parameters[pc.Name] = param;
            }
        }

        // Request body components
        if (requestBodyComponents.Count > 0)
        {
            components.RequestBodies = new Dictionary<string, IOpenApiRequestBody>();
            foreach (var rbc in requestBodyComponents)
            {
                // A missing description becomes an empty string.
                var requestBody = new OpenApiRequestBody
                {
                    Required = rbc.Required,
                    Description = rbc.Description ?? ""
                };

                // Same schema precedence as response components: a $ref to a surviving schema,
                // then SchemaJson, else no content.
                var schema = BuildSchemaForComponentBody(rbc.SchemaId, rbc.SchemaJson, allSchemaLookup);
                if (schema is not null)
                {
                    requestBody.Content = new Dictionary<string, OpenApiMediaType>
                    {
                        [rbc.ContentType] = new()
                        {
                            Schema = schema,
                            Example = !string.IsNullOrEmpty(rbc.Example) ? ParseJsonNode(rbc.Example) : null
                        }
                    };
                }

                components.RequestBodies[rbc.Name] = requestBody;
            }
        }

        // Security scheme components
        if (securitySchemeComponents.Count > 0)
        {
            // Each scheme is keyed by its component name, which security requirements reference.
            components.SecuritySchemes = new Dictionary<string, IOpenApiSecurityScheme>();
            foreach (var ssc in securitySchemeComponents)
            {
                // Domain scheme types map one to one; any other value becomes Http.
                var securityScheme = new OpenApiSecurityScheme
                {
                    Type = ssc.Type switch
                    {
                        SecuritySchemeType.ApiKey => Microsoft.OpenApi.SecuritySchemeType.ApiKey,
                        SecuritySchemeType.Http => Microsoft.OpenApi.SecuritySchemeType.Http,
                        SecuritySchemeType.OAuth2 => Microsoft.OpenApi.SecuritySchemeType.OAuth2,
                        SecuritySchemeType.OpenIdConnect => Microsoft.OpenApi.SecuritySchemeType.OpenIdConnect,
                        _ => Microsoft.OpenApi.SecuritySchemeType.Http
                    },
                    Description = ssc.Description,
                    Scheme = ssc.Scheme,
                    BearerFormat = ssc.BearerFormat
                };

                // The API key name and location are set only for ApiKey schemes; a null location
                // leaves In unset.
                if (ssc.Type == SecuritySchemeType.ApiKey)
                {
                    securityScheme.Name = ssc.ApiKeyName;
                    securityScheme.In = ssc.ApiKeyLocation is null ? null : MapParameterLocation(ssc.ApiKeyLocation.Value);
                }

                // The OpenID Connect URL is set only when the type matches and a value is stored.
                if (ssc.Type == SecuritySchemeType.OpenIdConnect && !string.IsNullOrEmpty(ssc.OpenIdConnectUrl))
                {
                    securityScheme.OpenIdConnectUrl = new Uri(ssc.OpenIdConnectUrl);
                }

                // OAuth2 flows come from FlowsJson; malformed JSON gives null flows.
                if (ssc.Type == SecuritySchemeType.OAuth2 && !string.IsNullOrEmpty(ssc.FlowsJson))
                {
                    securityScheme.Flows = ParseOAuthFlows(ssc.FlowsJson);
                }

                components.SecuritySchemes[ssc.Name] = securityScheme;
            }
        }

        // Header components — reusable named header definitions
        if (headerComponents.Count > 0)
        {
            // Named header definitions that response header references point at.
            components.Headers = new Dictionary<string, IOpenApiHeader>();
            foreach (var hc in headerComponents)
            {
                var header = new OpenApiHeader
                {
                    Description = hc.Description,
                    Required = hc.Required,
                    Deprecated = hc.IsDeprecated,
                    Schema = BuildHeaderComponentSchema(hc, allSchemaLookup)
                };

                // The example is set on the header, not on its schema.
                if (!string.IsNullOrEmpty(hc.Example))
                {
                    header.Example = ParseJsonNode(hc.Example);
                }

                components.Headers[hc.Name] = header;
            }
        }

        return components;
    }

    /// <summary>
    /// Builds a schema for a HeaderComponent, either via schema reference or inline from SchemaType.
    /// </summary>
    private static IOpenApiSchema? BuildHeaderComponentSchema(
        HeaderComponent headerComponent,
        Dictionary<long, Schema> schemaLookup)
    {
        // A surviving linked schema becomes a $ref; otherwise the schema is built from SchemaType,
        // format and default.
        if (headerComponent.SchemaId.HasValue && schemaLookup.TryGetValue(headerComponent.SchemaId.Value, out var schema))
        {
            return new OpenApiSchemaReference(schema.Name);
        }

        // Unlike parameter components, no example is placed on the schema; header examples are set
        // on the header in BuildComponents.
        var fallbackSchema = new OpenApiSchema
        {
            Type = MapSchemaType(headerComponent.SchemaType)
        };

        if (!string.IsNullOrEmpty(headerComponent.SchemaFormat))
        {
            fallbackSchema.Format = headerComponent.SchemaFormat;
        }

        if (!string.IsNullOrEmpty(headerComponent.DefaultValue))
        {
            fallbackSchema.Default = ParseJsonNode(headerComponent.DefaultValue);
        }

        return fallbackSchema;
    }

    /// <summary>
    /// Builds response headers from denormalized ResponseHeader entities.
    /// Falls back to legacy HeadersJson string if no entities exist.
    /// </summary>
    private static Dictionary<string, IOpenApiHeader>? BuildResponseHeaders(
        ICollection<ResponseHeader>? responseHeaders,
        string? headersJson)
    {
        // Use denormalized ResponseHeader entities (preferred path)
        if (responseHeaders is not null && responseHeaders.Count > 0)
        {
            // Rows are read only when the collection is non-empty; legacy JSON is not merged with
            // them.
            var result = new Dictionary<string, IOpenApiHeader>();
            // SortOrder sets the order of header names in the output.
            foreach (var rh in responseHeaders.OrderBy(h => h.SortOrder))
            {
                // If linked to a HeaderComponent, emit a ref.
                // The component definition is emitted in components.headers by BuildComponents.
                if (rh.HeaderComponentId.HasValue && rh.HeaderComponent is not null)
                {
                    // The reference needs both the id and the loaded navigation, and uses the
                    // component's name, which matches the components.headers key.
                    result[rh.Name] = new OpenApiHeaderReference(rh.HeaderComponent.Name);
                }
                else
                {
                    // Inline headers carry only description, required flag, type, format and
                    // example.
                    var header = new OpenApiHeader
                    {
                        Description = rh.Description,
                        Required = rh.Required,
                        Schema = new OpenApiSchema { Type = MapSchemaType(rh.SchemaType) }
                    };

                    // The cast holds because Schema was created as an OpenApiSchema just above.
                    if (!string.IsNullOrEmpty(rh.SchemaFormat))
                    {
                        ((OpenApiSchema)header.Schema).Format = rh.SchemaFormat;
                    }

                    if (!string.IsNullOrEmpty(rh.Example))
                    {
                        header.Example = ParseJsonNode(rh.Example);
                    }

                    // Rows sharing a header name collapse to the last one in SortOrder.
                    result[rh.Name] = header;
                }
            }
            return result.Count > 0 ? result : null;
        }

        // Fallback to legacy HeadersJson
        if (!string.IsNullOrEmpty(headersJson))
        {
            // Legacy JSON is read only when there are no header rows.
            return ParseHeaders(headersJson);
        }

        return null;
    }

    /// <summary>
    /// Builds OpenAPI response headers from a list of resolved headers,
    /// including reference support: for inherited/localOverride headers linked
    /// to a HeaderComponent, emits a $ref instead of an inline definition.
    /// Excluded headers are omitted from the output.
    /// </summary>
    private static Dictionary<string, IOpenApiHeader>? BuildHeadersFromResolved(List<ResolvedHeaderDto> resolvedHeaders)
    {
        // Keys are header names; a later entry with the same name replaces an earlier one.
        var result = new Dictionary<string, IOpenApiHeader>();
        foreach (var rh in resolvedHeaders)
        {
            // Origin values are compared as exact lowercase strings; "excluded" drops the header
            // entirely.
            if (rh.Origin == "excluded")
                continue;

            // If linked to a HeaderComponent and not overridden, emit a ref.
            // The component definition is emitted in components.headers by BuildComponents.
            if (rh.HeaderComponentPublicId.HasValue && rh.Origin != "localOverride")
            {
                // A header linked to a component and not overridden locally becomes a reference,
                // both keyed and targeted by the resolved Name.
                result[rh.Name] = new OpenApiHeaderReference(rh.Name);
            }
            else
            {
                // Local overrides and unlinked headers are written inline, with their type read
                // from the resolved string.
                var header = new OpenApiHeader
                {
                    Description = rh.Description,
                    Required = rh.Required,
                    Schema = new OpenApiSchema { Type = MapSchemaTypeFromString(rh.SchemaType) }
                };

                if (!string.IsNullOrEmpty(rh.SchemaFormat))
                {
                    ((OpenApiSchema)header.Schema).Format = rh.SchemaFormat;
                }

                if (!string.IsNullOrEmpty(rh.Example))
                {
                    header.Example = ParseJsonNode(rh.Example);
                }

                result[rh.Name] = header;
            }
        }

        // Null when every header was excluded, so the caller leaves Headers unset.
        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Maps a lowercase schema type string to a JsonSchemaType for OpenAPI.
    /// </summary>
    private static JsonSchemaType MapSchemaTypeFromString(string schemaType) => schemaType switch
    {
        "string" => JsonSchemaType.String,
        "integer" => JsonSchemaType.Integer,
        "number" => JsonSchemaType.Number,
        "boolean" => JsonSchemaType.Boolean,
        "array" => JsonSchemaType.Array,
        "object" => JsonSchemaType.Object,
        _ => JsonSchemaType.String
    };

    /// <summary>
    /// Builds a schema for a component's body, either via schema reference or from inline JSON.
    /// </summary>
    private static IOpenApiSchema? BuildSchemaForComponentBody(long? schemaId, string? schemaJson, Dictionary<long, Schema> schemaLookup)
    {
        // Same precedence as BuildSchemaForBody, but static, for the component builders.
        if (schemaId.HasValue && schemaLookup.TryGetValue(schemaId.Value, out var schema))
        {
            return new OpenApiSchemaReference(schema.Name);
        }

        if (!string.IsNullOrEmpty(schemaJson))
        {
            return ParseJsonSchema(schemaJson);
        }

        return null;
    }

    /// <summary>
    /// Builds a schema for a ParameterComponent, either via schema reference or inline from SchemaType.
    /// </summary>
    private static IOpenApiSchema? BuildParameterComponentSchema(ParameterComponent parameter, Dictionary<long, Schema> schemaLookup)
    {
        // A surviving linked schema becomes a $ref.
        if (parameter.SchemaId.HasValue && schemaLookup.TryGetValue(parameter.SchemaId.Value, out var schema))
        {
            return new OpenApiSchemaReference(schema.Name);
        }

        // Parameter components have no SchemaJson branch; the schema comes from SchemaType with
        // optional format, example and default.
        var fallbackSchema = new OpenApiSchema
        {
            Type = MapSchemaType(parameter.SchemaType)
        };

        if (!string.IsNullOrEmpty(parameter.SchemaFormat))
        {
            fallbackSchema.Format = parameter.SchemaFormat;
        }

        if (!string.IsNullOrEmpty(parameter.Example))
        {
            fallbackSchema.Example = ParseJsonNode(parameter.Example);
        }

        if (!string.IsNullOrEmpty(parameter.DefaultValue))
        {
            fallbackSchema.Default = ParseJsonNode(parameter.DefaultValue);
        }

        return fallbackSchema;
    }

    /// <summary>
    /// Reads the stored flows JSON into the four standard OAuth2 flow slots.
    /// </summary>
    private static OpenApiOAuthFlows? ParseOAuthFlows(string flowsJson)
    {
        try
        {
            // Expects an object keyed by flow name, such as
            // {"clientCredentials":{"tokenUrl":"...","scopes":{"read":"Read access"}}}; other keys
            // are ignored.
            using var doc = System.Text.Json.JsonDocument.Parse(flowsJson);
            var flows = new OpenApiOAuthFlows();

            if (doc.RootElement.TryGetProperty("implicit", out var implicitFlow))
                flows.Implicit = ParseOAuthFlow(implicitFlow);
            if (doc.RootElement.TryGetProperty("password", out var passwordFlow))
                flows.Password = ParseOAuthFlow(passwordFlow);
            if (doc.RootElement.TryGetProperty("clientCredentials", out var clientFlow))
                flows.ClientCredentials = ParseOAuthFlow(clientFlow);
            if (doc.RootElement.TryGetProperty("authorizationCode", out var authFlow))
                flows.AuthorizationCode = ParseOAuthFlow(authFlow);

            // Flows absent from the JSON stay unset.
            return flows;
        }
        catch
        {
            // Malformed JSON, a root that is not an object, or a failure while reading a flow
            // gives null for all flows.
            return null;
        }
    }

    private static OpenApiOAuthFlow? ParseOAuthFlow(System.Text.Json.JsonElement element)
    {
        var flow = new OpenApiOAuthFlow();
        if (element.TryGetProperty("authorizationUrl", out var authUrl))
        {
            // A URL value that is not a string or null makes GetString throw, and the catch in
            // ParseOAuthFlows then discards all flows.
            var urlString = authUrl.GetString();
            // Only absolute URLs are kept; a relative or malformed value leaves the URL unset
            // without failing.
            if (!string.IsNullOrEmpty(urlString) && Uri.TryCreate(urlString, UriKind.Absolute, out var authUri))
                flow.AuthorizationUrl = authUri;
        }
        if (element.TryGetProperty("tokenUrl", out var tokenUrl))
        {
            var tokenString = tokenUrl.GetString();
            if (!string.IsNullOrEmpty(tokenString) && Uri.TryCreate(tokenString, UriKind.Absolute, out var tokenUri))
                flow.TokenUrl = tokenUri;
        }
        if (element.TryGetProperty("refreshUrl", out var refreshUrl))
        {
            var refreshString = refreshUrl.GetString();
            if (!string.IsNullOrEmpty(refreshString) && Uri.TryCreate(refreshString, UriKind.Absolute, out var refreshUri))
                flow.RefreshUrl = refreshUri;
        }
        // Scopes are read only from an object mapping scope name to description.
        if (element.TryGetProperty("scopes", out var scopes) && scopes.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            flow.Scopes = new Dictionary<string, string>();
            foreach (var scope in scopes.EnumerateObject())
            {
                // A null description becomes an empty string.
                flow.Scopes[scope.Name] = scope.Value.GetString() ?? "";
            }
        }
        return flow;
    }

    /// <summary>
    /// Entry point for turning stored schema JSON into an OpenAPI schema; it returns null for empty
    /// text or any failure.
    /// </summary>
    private static IOpenApiSchema? ParseJsonSchema(string jsonSchema)
    {
        if (string.IsNullOrEmpty(jsonSchema))
            return null;

        try
        {
            // Any parse or conversion error, including one thrown deep inside ParseJsonElement,
            // returns null, which callers treat as having no schema.
            using var doc = System.Text.Json.JsonDocument.Parse(jsonSchema);
            return ParseJsonElement(doc.RootElement);
        }
        catch
        {
            return null;
        }
    }

    private static void ApplyEntityDescription(IOpenApiSchema parsedSchema, string? entityDescription)
    {
        // References are not OpenApiSchema and are left as they are. A description already in the
        // JSON wins over the entity's description.
        if (parsedSchema is OpenApiSchema openApiSchema
            && string.IsNullOrEmpty(openApiSchema.Description)
            && !string.IsNullOrEmpty(entityDescription))
        {
            openApiSchema.Description = entityDescription;
        }
    }

    /// <summary>
    /// Converts one JSON Schema object into an OpenAPI schema, recursing into nested schemas. It
    /// reads a fixed set of keywords, and any other keyword is ignored.
    /// </summary>
    private static IOpenApiSchema ParseJsonElement(System.Text.Json.JsonElement element)
    {
        // Handle $ref first — $ref is a schema node, not a structural keyword
        if (element.TryGetProperty("$ref", out var refElement))
        {
            // A $ref that is not a string makes GetString throw, and the caller's catch handles
            // it.
            var refValue = refElement.GetString();
            // An empty $ref falls through, and the element is parsed as an inline schema.
            if (!string.IsNullOrEmpty(refValue))
            {
                // Example: "#/components/schemas/Pet" becomes a reference to Pet; any other value
                // is treated as an external reference.
                OpenApiSchemaReference? refResult = refValue.StartsWith("#/components/schemas/", StringComparison.Ordinal)
                    ? new OpenApiSchemaReference(refValue["#/components/schemas/".Length..])
                    : BuildExternalSchemaReference(refValue);

                if (refResult is not null)
                {
                    // Preserve description alongside $ref
                    if (element.TryGetProperty("description", out var descRef) && descRef.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        // Only description is kept beside a $ref; other sibling keywords are not
                        // read.
                        refResult.Description = descRef.GetString();
                    }
                    return refResult;
                }
            }
        }

        // The inline path starts from an empty schema, and each keyword below fills one property.
        var schema = new OpenApiSchema();

        // Type — handle both string and array forms (OpenAPI 3.1 union types).
        // Array form: ["integer", "null"] → type = Integer | Null for OpenAPI 3.1.
        if (element.TryGetProperty("type", out var typeElement))
        {
            if (typeElement.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // OpenAPI 3.1 union type: combine all types via bitwise OR
                JsonSchemaType? combinedType = null;
                // Non-string entries and unknown names are skipped; if none remain, Type stays
                // null.
                foreach (var arrayItem in typeElement.EnumerateArray())
                {
                    if (arrayItem.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var t = ParseJsonSchemaType(arrayItem.GetString());
                        if (t is not null)
                        {
                            // Example: ["integer","null"] gives Integer | Null.
                            combinedType = combinedType is null ? t.Value : combinedType.Value | t.Value;
                        }
                    }
                }
                schema.Type = combinedType;
            }
            else
            {
                // A type that is neither a string nor an array, such as a number, makes GetString
                // throw, and the caller's catch handles it.
                schema.Type = ParseJsonSchemaType(typeElement.GetString());
            }
        }

        // Nullable support — merges Null into the existing type (OpenAPI 3.0 style)
        if (element.TryGetProperty("nullable", out var nullable) && nullable.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            // nullable: true without a type adds nothing, because there is no type to widen.
            if (schema.Type is not null)
            {
                schema.Type |= JsonSchemaType.Null;
            }
        }

        // const — for strings, emit as OpenApiSchema.Const; for non-strings, hold in Extensions.
        if (element.TryGetProperty("const", out var constElement))
        {
            // A string const maps directly to Const.
            if (constElement.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                schema.Const = constElement.GetString();
            }
            else
            {
                // A non-string const such as 5 or true is kept as a raw JSON node in an extension
                // named "const".
                var node = System.Text.Json.Nodes.JsonNode.Parse(constElement.GetRawText());
                if (node is not null)
                {
                    schema.Extensions ??= new Dictionary<string, IOpenApiExtension>();
                    schema.Extensions["const"] = new JsonNodeExtension(node);
                }
            }
        }

        // Format
        if (element.TryGetProperty("format", out var format))
        {
            schema.Format = format.GetString();
        }

        // Description
        if (element.TryGetProperty("description", out var description))
        {
            schema.Description = description.GetString();
        }

        // MinLength
        if (element.TryGetProperty("minLength", out var minLength) && minLength.ValueKind == System.Text.Json.JsonValueKind.Number && minLength.TryGetInt32(out var minLengthVal))
        {
            // Lengths and item counts are used only if they fit an Int32; fractional or larger
            // numbers are ignored.
            schema.MinLength = minLengthVal;
        }

        // MaxLength
        if (element.TryGetProperty("maxLength", out var maxLength) && maxLength.ValueKind == System.Text.Json.JsonValueKind.Number && maxLength.TryGetInt32(out var maxLengthVal))
        {
            schema.MaxLength = maxLengthVal;
        }

        // Pattern
        if (element.TryGetProperty("pattern", out var pattern))
        {
            schema.Pattern = pattern.GetString();
        }

        // Minimum
        if (element.TryGetProperty("minimum", out var minimum) && minimum.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            // Bounds keep the raw number text, so 1.50 stays "1.50" instead of being reformatted.
            schema.Minimum = minimum.GetRawText();
        }

        // Maximum
        if (element.TryGetProperty("maximum", out var maximum) && maximum.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            schema.Maximum = maximum.GetRawText();
        }

        // ExclusiveMinimum
        if (element.TryGetProperty("exclusiveMinimum", out var exclusiveMinimum) && exclusiveMinimum.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            schema.ExclusiveMinimum = exclusiveMinimum.GetRawText();
        }

        // ExclusiveMaximum
        if (element.TryGetProperty("exclusiveMaximum", out var exclusiveMaximum) && exclusiveMaximum.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            schema.ExclusiveMaximum = exclusiveMaximum.GetRawText();
        }

        // MultipleOf
        if (element.TryGetProperty("multipleOf", out var multipleOf) && multipleOf.ValueKind == System.Text.Json.JsonValueKind.Number && multipleOf.TryGetDecimal(out var multipleOfVal))
        {
            // multipleOf is read as a decimal; values outside decimal range are ignored.
            schema.MultipleOf = multipleOfVal;
        }

        // MinItems
        if (element.TryGetProperty("minItems", out var minItems) && minItems.ValueKind == System.Text.Json.JsonValueKind.Number && minItems.TryGetInt32(out var minItemsVal))
        {
            schema.MinItems = minItemsVal;
        }

        // MaxItems
        if (element.TryGetProperty("maxItems", out var maxItems) && maxItems.ValueKind == System.Text.Json.JsonValueKind.Number && maxItems.TryGetInt32(out var maxItemsVal))
        {
            schema.MaxItems = maxItemsVal;
        }

        // UniqueItems
        if (element.TryGetProperty("uniqueItems", out var uniqueItems) && uniqueItems.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            // Only true is copied; false leaves UniqueItems unset.
            schema.UniqueItems = true;
        }

        // Default
        if (element.TryGetProperty("default", out var defaultValue))
        {
            // Any JSON value is accepted. A JSON null parses to a null node, which is the same as
            // having no default.
            schema.Default = System.Text.Json.Nodes.JsonNode.Parse(defaultValue.GetRawText());
        }

        // Example
        if (element.TryGetProperty("example", out var example))
        {
            // The example is copied as a JSON node of any kind.
            schema.Example = System.Text.Json.Nodes.JsonNode.Parse(example.GetRawText());
        }

        // Enum
        if (element.TryGetProperty("enum", out var enumValues) && enumValues.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // Null enum entries are removed by the filter, so an enum of [null, "a"] keeps only
            // "a".
            schema.Enum = enumValues.EnumerateArray()
                .Select(e => System.Text.Json.Nodes.JsonNode.Parse(e.GetRawText()))
                .Where(n => n is not null)
                .Cast<System.Text.Json.Nodes.JsonNode>()
                .ToList();
        }

        // Properties (for object type)
        if (element.TryGetProperty("properties", out var properties) && properties.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            schema.Properties = new Dictionary<string, IOpenApiSchema>();
            foreach (var prop in properties.EnumerateObject())
            {
                // Each property is parsed recursively, so a nested $ref becomes a reference.
                schema.Properties[prop.Name] = ParseJsonElement(prop.Value);
            }
        }

        // Required
        if (element.TryGetProperty("required", out var required) && required.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // Non-string entries in required are skipped.
            schema.Required = new HashSet<string>(required.EnumerateArray()
                .Where(e => e.ValueKind == System.Text.Json.JsonValueKind.String)
                .Select(e => e.GetString()!));
        }

        // Items (for array type)
        if (element.TryGetProperty("items", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // Only items given as an object are parsed; a boolean or array value is ignored.
            schema.Items = ParseJsonElement(items);
        }

        // AllOf/OneOf/AnyOf — inheritance and polymorphism
        if (element.TryGetProperty("allOf", out var allOf) && allOf.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // allOf, oneOf and anyOf share ParseSchemaArray, which keeps only object entries.
            schema.AllOf = ParseSchemaArray(allOf);
        }

        if (element.TryGetProperty("oneOf", out var oneOf) && oneOf.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            schema.OneOf = ParseSchemaArray(oneOf);
        }

        if (element.TryGetProperty("anyOf", out var anyOf) && anyOf.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            schema.AnyOf = ParseSchemaArray(anyOf);
        }

        // Not — negation
        if (element.TryGetProperty("not", out var notValue) && notValue.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // not is parsed only when it is an object.
            schema.Not = ParseJsonElement(notValue);
        }

        // AdditionalProperties — support both boolean and object forms.
        // Boolean: "additionalProperties": false
        // Object: "additionalProperties": { ... }
        if (element.TryGetProperty("additionalProperties", out var additionalProperties))
        {
            // An object value is parsed as the schema for extra properties.
            if (additionalProperties.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                schema.AdditionalProperties = ParseJsonElement(additionalProperties);
            }
            else if (additionalProperties.ValueKind == System.Text.Json.JsonValueKind.False)
            {
                // false disallows extra properties; true is ignored, and the library default is
                // left as it is.
                schema.AdditionalPropertiesAllowed = false;
            }
        }

        return schema;
    }

    /// <summary>
    /// Parses a JSON array of schema objects into OpenAPI 3.1 schemas.
    /// </summary>
    private static List<IOpenApiSchema> ParseSchemaArray(System.Text.Json.JsonElement arrayElement)
    {
        // Boolean schemas and other non-object entries are dropped, so [true, {...}] yields one
        // schema.
        return arrayElement.EnumerateArray()
            .Where(e => e.ValueKind == System.Text.Json.JsonValueKind.Object)
            .Select(ParseJsonElement)
            .ToList();
    }

    /// <summary>
    /// Splits a $ref that is not local into an external resource and a local id.
    /// </summary>
    private static OpenApiSchemaReference? BuildExternalSchemaReference(string refValue)
    {
        // Everything before the first '#' is the external resource.
        var hashIndex = refValue.IndexOf('#');
        if (hashIndex < 0)
        {
            // Without a fragment, the whole value is the external resource and the id is empty.
            return new OpenApiSchemaReference(string.Empty, null, refValue);
        }

        var externalUri = refValue[..hashIndex];
        var localFragment = refValue[(hashIndex + 1)..];
        var segmentIndex = localFragment.LastIndexOf('/');
        // Only the last segment of the fragment becomes the id. Example:
        // "common.json#/components/schemas/Pet" gives external "common.json" and id "Pet".
        var localId = segmentIndex >= 0 ? localFragment[(segmentIndex + 1)..] : localFragment;

        return new OpenApiSchemaReference(localId, null, externalUri);
    }
    /// <summary>
    /// Case-insensitive. Null or unknown names give null, so the caller skips the entry or leaves
    /// the type unset.
    /// </summary>
    private static JsonSchemaType? ParseJsonSchemaType(string? typeStr) => typeStr?.ToLowerInvariant() switch
    {
        "string" => JsonSchemaType.String,
        "integer" => JsonSchemaType.Integer,
        "number" => JsonSchemaType.Number,
        "boolean" => JsonSchemaType.Boolean,
        "array" => JsonSchemaType.Array,
        "object" => JsonSchemaType.Object,
        "null" => JsonSchemaType.Null,
        _ => null
    };

    /// <summary>
    /// Writes the document with the Microsoft.OpenApi writers and returns the text.
    /// </summary>
    private static string SerializeDocument(OpenApiDocument document, OpenApiVersion version, SpecificationFormat format)
    {
        // Any version other than V3_1 is written as OpenAPI 3.0.
        var specVersion = version == OpenApiVersion.V3_1
            ? Microsoft.OpenApi.OpenApiSpecVersion.OpenApi3_1
            : Microsoft.OpenApi.OpenApiSpecVersion.OpenApi3_0;

        using var output = new MemoryStream();
        using (var writer = new StreamWriter(output))
        {
            // Any format other than Json is written as YAML.
            if (format == SpecificationFormat.Json)
            {
                var jsonWriter = new Microsoft.OpenApi.OpenApiJsonWriter(writer);
                document.SerializeAs(specVersion, jsonWriter);
            }
            else
            {
                var yamlWriter = new Microsoft.OpenApi.OpenApiYamlWriter(writer);
                document.SerializeAs(specVersion, yamlWriter);
            }

            // Flush moves buffered text into the stream before it is rewound; without the rewind,
            // the reader would start at the end and return nothing.
            writer.Flush();
            output.Position = 0;

            // StreamReader detects UTF-8 by default, which matches the StreamWriter's default
            // encoding.
            using var reader = new StreamReader(output);
            return reader.ReadToEnd();
        }
    }

    // ─── Operation helpers ──────────────────────────────────────────────────────

    private static void SetOperationOnPathItem(OpenApiPathItem pathItem, HttpMethodType method, OpenApiOperation operation)
    {
        // The operations map is created on first use, so path items start without one.
        pathItem.Operations ??= [];
        switch (method)
        {
            case HttpMethodType.Get:
                pathItem.Operations[HttpMethod.Get] = operation;
                break;
            case HttpMethodType.Post:
                pathItem.Operations[HttpMethod.Post] = operation;
                break;
            case HttpMethodType.Put:
                pathItem.Operations[HttpMethod.Put] = operation;
                break;
            case HttpMethodType.Patch:
                pathItem.Operations[HttpMethod.Patch] = operation;
                break;
            case HttpMethodType.Delete:
                pathItem.Operations[HttpMethod.Delete] = operation;
                break;
            case HttpMethodType.Head:
                pathItem.Operations[HttpMethod.Head] = operation;
                break;
            case HttpMethodType.Options:
                pathItem.Operations[HttpMethod.Options] = operation;
                break;
            default:
                pathItem.Operations[HttpMethod.Get] = operation;
                break;
        }
    }

    /// <summary>
    /// Unknown locations become Query.
    /// </summary>
    private static ParameterLocation MapParameterLocation(Domain.Enums.ParameterLocation location) => location switch
    {
        Domain.Enums.ParameterLocation.Query => Microsoft.OpenApi.ParameterLocation.Query,
        Domain.Enums.ParameterLocation.Header => Microsoft.OpenApi.ParameterLocation.Header,
        Domain.Enums.ParameterLocation.Path => Microsoft.OpenApi.ParameterLocation.Path,
        Domain.Enums.ParameterLocation.Cookie => Microsoft.OpenApi.ParameterLocation.Cookie,
        _ => Microsoft.OpenApi.ParameterLocation.Query
    };

    /// <summary>
    /// Unknown types become String.
    /// </summary>
    private static JsonSchemaType MapSchemaType(Domain.Enums.SchemaType type) => type switch
    {
        Domain.Enums.SchemaType.String => JsonSchemaType.String,
        Domain.Enums.SchemaType.Integer => JsonSchemaType.Integer,
        Domain.Enums.SchemaType.Number => JsonSchemaType.Number,
        Domain.Enums.SchemaType.Boolean => JsonSchemaType.Boolean,
        Domain.Enums.SchemaType.Array => JsonSchemaType.Array,
        Domain.Enums.SchemaType.Object => JsonSchemaType.Object,
        _ => JsonSchemaType.String
    };

    /// <summary>
    /// Builds the root tag list: stored tags first, then names used on endpoints that are not
    /// stored.
    /// </summary>
    private static ISet<OpenApiTag> BuildRootTags(List<EndpointTag> endpointTags, List<Endpoint> endpoints)
    {
        var tags = new HashSet<OpenApiTag>();
        // Names are compared without case, so "Orders" and "orders" give one tag, the first added.
        var addedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Add stored EndpointTag entities
        foreach (var tag in endpointTags.OrderBy(t => t.Order).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Stored tags go in first, ordered by Order and then Name, so their descriptions win
            // over ad-hoc names.
            if (addedNames.Add(tag.Name))
            {
                // A blank description is written as none.
                tags.Add(new OpenApiTag
                {
                    Name = tag.Name,
                    Description = string.IsNullOrWhiteSpace(tag.Description) ? null : tag.Description
                });
            }
        }

        // Add ad-hoc tags from endpoint Tags JSON that aren't already in endpointTags
        var adHocTagNames = endpoints
            .SelectMany(e => ParseTags(e.Tags))
            .Select(t => t.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);

        // Names used on endpoints but not stored become tags without a description, added in
        // alphabetical order after the stored ones.
        foreach (var name in adHocTagNames)
        {
            if (addedNames.Add(name))
            {
                tags.Add(new OpenApiTag { Name = name });
            }
        }

        return tags;
    }

    /// <summary>
    /// Parses an endpoint's Tags JSON into tag references; blank input gives an empty set.
    /// </summary>
    private static ISet<OpenApiTagReference> ParseTags(string? tagsJson)
    {
        if (string.IsNullOrEmpty(tagsJson))
        {
            return new HashSet<OpenApiTagReference>();
        }

        try
        {
            // Expects a JSON array of tag names, such as ["Orders","Admin"].
            var tags = System.Text.Json.JsonSerializer.Deserialize<List<string>>(tagsJson);
            if (tags is null || tags.Count == 0)
            {
                return new HashSet<OpenApiTagReference>();
            }

            var set = new HashSet<OpenApiTagReference>();
            foreach (var tag in tags)
            {
                // Each name becomes a reference to a root tag.
                set.Add(new OpenApiTagReference(tag));
            }
            return set;
        }
        catch
        {
            // Malformed JSON gives no tags for this endpoint. BuildRootTags uses the same parser,
            // so such endpoints add no ad-hoc tags either.
            return new HashSet<OpenApiTagReference>();
        }
    }

    /// <summary>
    /// Turns stored example or default text into a JSON node; empty text gives null.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode? ParseJsonNode(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            // Text that is valid JSON keeps its type, so 42 becomes a number and true a boolean.
            return System.Text.Json.Nodes.JsonNode.Parse(json);
        }
        catch
        {
            // Text that is not valid JSON, such as abc without quotes, is kept as a JSON string
            // instead of failing.
            return System.Text.Json.Nodes.JsonValue.Create(json);
        }
    }

    /// <summary>
    /// Reads the legacy headers JSON used when a response has no header rows.
    /// </summary>
    private static Dictionary<string, IOpenApiHeader>? ParseHeaders(string? headersJson)
    {
        if (string.IsNullOrEmpty(headersJson))
        {
            return null;
        }

        try
        {
            // Legacy format: an object whose keys are header names and whose values may hold a
            // description and a schema.
            using var doc = System.Text.Json.JsonDocument.Parse(headersJson);
            var headers = new Dictionary<string, IOpenApiHeader>();

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Every header starts with a string schema, which a schema entry below can
                // replace.
                var header = new OpenApiHeader
                {
                    Schema = new OpenApiSchema { Type = JsonSchemaType.String }
                };

                // A value that is not an object still produces a header, with only the default
                // string schema.
                if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    if (prop.Value.TryGetProperty("description", out var desc))
                    {
                        header.Description = desc.GetString();
                    }

                    if (prop.Value.TryGetProperty("schema", out var schemaElement))
                    {
                        // A schema value that is not an object makes ParseJsonElement throw, and
                        // the catch below drops the whole header set.
                        header.Schema = ParseJsonElement(schemaElement);
                    }
                }

                headers[prop.Name] = header;
            }

            // An empty object gives null, so the caller leaves Headers unset.
            return headers.Count > 0 ? headers : null;
        }
        catch
        {
            // Malformed JSON, or a root that is not an object, gives no headers.
            return null;
        }
    }

    /// <summary>
    /// Codes not listed here fall back to "Response".
    /// </summary>
    private static string GetDefaultDescription(int statusCode) => statusCode switch
    {
        200 => "Successful response",
        201 => "Created",
        202 => "Accepted",
        204 => "No Content",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        409 => "Conflict",
        422 => "Unprocessable Entity",
        429 => "Too Many Requests",
        500 => "Internal Server Error",
        502 => "Bad Gateway",
        503 => "Service Unavailable",
        _ => "Response"
    };

    // ─── Shared Component Merging ────────────────────────────────────────────

    /// <summary>
    /// Loads SharedSchema and SharedResponse entities that are in use for the
    /// specification (or the given spec version) for OpenAPI document building.
    /// If no SharedComponentUsage records exist, returns empty lists.
    /// </summary>
    private async Task<(List<SharedSchema>? SharedSchemas, List<SharedResponse>? SharedResponses)>
        LoadSharedComponentsAsync(long apiSpecificationId, long? specVersionId, CancellationToken cancellationToken)
    {
        // Query the visibility layer to determine which shared components are in use
        var usageQuery = _dbContext.SharedComponentUsages
            .AsNoTracking()
            .Where(u => u.ApiSpecificationId == apiSpecificationId);

        // Usage rows must match exactly one scope: the given version, or the working copy when no
        // version id is given. Versions do not inherit working-copy usages.
        if (specVersionId.HasValue)
        {
            usageQuery = usageQuery.Where(u => u.SpecVersionId == specVersionId.Value);
        }
        else
        {
            usageQuery = usageQuery.Where(u => u.SpecVersionId == null);
        }

        // The usage rows list which shared schemas and shared responses this scope refers to.
        var usages = await usageQuery.ToListAsync(cancellationToken);

        // Returns empty lists rather than null, so BuildComponents sees no shared entries.
        if (usages.Count == 0)
        {
            return (new List<SharedSchema>(), new List<SharedResponse>());
        }

        // Load shared schema entities in use
        var schemaIds = usages
            .Where(u => u.SharedSchemaId.HasValue)
            .Select(u => u.SharedSchemaId!.Value)
            .Distinct()
            .ToList();

        // A usage row may name a shared schema, a shared response, or both. Ids are de-duplicated
        // before the Contains query, which EF Core turns into an IN list, and soft-deleted shared
        // schemas are dropped.
        var sharedSchemas = schemaIds.Count > 0
            ? await _dbContext.SharedSchemas
                .AsNoTracking()
                .Where(s => schemaIds.Contains(s.Id) && !s.IsDeleted)
                .ToListAsync(cancellationToken)
            : new List<SharedSchema>();

        // Load shared response entities in use
        var responseIds = usages
            .Where(u => u.SharedResponseId.HasValue)
            .Select(u => u.SharedResponseId!.Value)
            .Distinct()
            .ToList();

        // Shared responses follow the same rule: distinct ids, live rows only, and no query when
        // there are no ids.
        var sharedResponses = responseIds.Count > 0
            ? await _dbContext.SharedResponses
                .AsNoTracking()
                .Where(r => responseIds.Contains(r.Id) && !r.IsDeleted)
                .ToListAsync(cancellationToken)
            : new List<SharedResponse>();

        // The lists are emitted before local components in BuildComponents, so local entries with
        // the same names replace them.
        return (sharedSchemas, sharedResponses);
    }
}
