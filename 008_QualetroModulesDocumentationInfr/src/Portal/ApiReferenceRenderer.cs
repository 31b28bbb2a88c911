/*
 * Turns a stored OpenAPI snapshot into view models for an API reference: a flat, sorted endpoint
 * list, and an index that groups those endpoints by first tag and, when the spec declares an
 * x-qualetro-folders tree, by folder as well. Both public entry points parse the snapshot's JSON
 * into a JsonDocument that lives only for the call. They walk its paths object into EndpointModel
 * instances, resolving local $ref pointers against the same root element as they go. JSON strings
 * carried on the snapshot supply endpoint annotations, folder descriptions and explicit sort
 * orders for endpoints and tags; each is read leniently, so blank or malformed input falls back to
 * document order or to no annotation. Missing or invalid OpenAPI JSON is logged and yields no
 * endpoints.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

// Parses OpenAPI JSON into typed view models for the API reference pages.
public class ApiReferenceRenderer : IApiReferenceRenderer
{
    /// <summary>
    /// The logger is used only by the parsing steps, TryParseSnapshot and the private
    /// ExtractEndpoints, which is why those are the only instance methods; every other helper is
    /// static and works purely on JsonElement input.
    /// </summary>
    private readonly ILogger<ApiReferenceRenderer> _logger;

    public ApiReferenceRenderer(
        ILogger<ApiReferenceRenderer> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Builds the index page model from one parsed document in three passes: endpoint extraction,
    /// grouping by first tag ordered by the root tags array and then by the snapshot's tag sort
    /// order, and an optional folder tree. When the snapshot cannot be parsed, the result still
    /// carries the spec name and slug but has no tags, zero endpoints and null FolderGroups.
    /// </summary>
    public ApiReferenceIndexModel BuildIndex(
        ApiSpecSnapshot snapshot)
    {
        // The document is disposed when this method returns, so the Parse helpers copy what they
        // need out of it into strings and model objects before that happens.
        using var doc = TryParseSnapshot(snapshot);

        var endpoints = doc is not null
            ? ExtractEndpoints(snapshot, doc.RootElement)
            : [];

        var specSlug = NavigationBuilder.GenerateSlug(
            snapshot.SpecName);

        // "By tag" grouping — derived from each endpoint's own tags[] (first tag).
        var tagMap = new Dictionary<string, TagGroupModel>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var endpoint in endpoints)
        {
            // An endpoint with no tags, or with only non-string tags, lands in a group named
            // Default. Because the map ignores case, tags "Users" and "users" share one group,
            // named with whichever spelling appeared first.
            var tag = endpoint.Tags.FirstOrDefault()
                      ?? "Default";

            if (!tagMap.TryGetValue(tag, out var group))
            {
                group = new TagGroupModel
                {
                    Name = tag
                };

                tagMap[tag] = group;
            }

            group.Endpoints.Add(endpoint);
        }

        var rootTags   = doc is not null ? ParseRootTags(doc.RootElement) : [];
        var rootIndex  = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < rootTags.Count; i++)
        {
            // TryAdd keeps the first position when a tag name repeats in the root tags array, so a
            // later repeat cannot move a group further down.
            rootIndex.TryAdd(rootTags[i].name, i);
            var group = tagMap.GetValueOrDefault(rootTags[i].name);

            // Group descriptions come only from the root tags array; the emptiness check keeps the
            // first non-empty description when a name is listed twice.
            if (group is not null
             && string.IsNullOrEmpty(group.Description))
            {
                group.Description = rootTags[i].description;
            }
        }

        // Two stable sorts. The first orders groups by position in the root tags array and pushes
        // groups not listed there to the end, keeping their relative order. The second applies the
        // snapshot's explicit tag order. Example: root tags [Users, Orders], an extra endpoint tag
        // Misc, and TagSortOrders ["Orders"]; the first sort gives Users, Orders, Misc and the
        // second gives Orders, Users, Misc.
        var orderedTags = ApplyTagSortOrders(
            tagMap.Values.OrderBy(g => rootIndex.TryGetValue(g.Name, out var i) ? i : int.MaxValue)
                 .ToList(),
            snapshot.TagSortOrders);

        // FolderGroups stays null unless the spec declares folders, which leaves the page with
        // tag-only grouping. The same endpoint objects are placed in both the tag groups and the
        // folder tree.
        var folderGroups = doc is not null
            ? BuildFolderGroups(
                doc.RootElement,
                endpoints,
                snapshot.FolderDescriptions,
                rootTags)
            : null;

        // TotalEndpoints counts every extracted endpoint, independent of how they are grouped.
        return new ApiReferenceIndexModel
        {
            SpecName       = snapshot.SpecName,
            SpecSlug       = specSlug,
            Tags           = orderedTags,
            TotalEndpoints = endpoints.Count,
            FolderGroups   = folderGroups,
        };
    }

    // explicit folder declaration (x-qualetro-folders). Returns null when the
    // spec has no folder declaration, preserving tag-only rendering for legacy specs.
    private static List<FolderGroupModel>? BuildFolderGroups(
        JsonElement root,
        List<EndpointModel> endpoints,
        string? folderDescriptionsJson,
        List<(string name, string? description)> rootTags)
    {
        // The folder tree is built only when the root carries a non-empty x-qualetro-folders
        // array; a missing member, a non-array value or an empty array all return null.
        if (!root.TryGetProperty("x-qualetro-folders", out var foldersEl)
            || foldersEl.ValueKind != JsonValueKind.Array
            || foldersEl.GetArrayLength() == 0)
        {
            return null;
        }

        // Folder descriptions from the snapshot are keyed by full folder path, e.g.
        // "Billing/Invoices". Tag descriptions from the root tags array serve as the fallback,
        // keyed by name, and the first description wins when a tag name repeats.
        var descriptions = ParseAnnotations(folderDescriptionsJson);
        var tagDescriptions = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        foreach (var (name, description) in rootTags)
        {
            tagDescriptions.TryAdd(name, description);
        }

        // byPath indexes every declared folder at every depth by its slash-joined path and
        // compares case-sensitively, unlike the tag map. ParseFolders fills it while building the
        // tree, so endpoints can be dropped straight into nested nodes.
        var byPath = new Dictionary<string, FolderGroupModel>(StringComparer.Ordinal);
        var roots  = ParseFolders(
            foldersEl,
            parentPath: string.Empty,
            descriptions,
            tagDescriptions,
            byPath);

        // Roots can be empty even for a non-empty array when every entry is a non-object or lacks
        // a usable name; that case also falls back to null.
        if (roots.Count == 0)
        {
            return null;
        }

        // Endpoints are grouped by their assigned folder path. Any endpoint whose
        // folder is not in x-qualetro-folders still renders under an auto group.
        var unassigned  = new List<FolderGroupModel>();

        foreach (var endpoint in endpoints)
        {
            // An endpoint's x-qualetro-folder-path must match a declared path exactly, e.g.
            // "Billing/Invoices" for a child Invoices under Billing. Without a folder path the
            // first tag is used, and failing that "Other".
            var folder = endpoint.FolderPath
                         ?? endpoint.Tags.FirstOrDefault()
                         ?? "Other";

            // An unknown folder gets a flat top-level group whose name and path are the whole
            // string, even when it contains slashes. Adding it to byPath makes later endpoints
            // with the same folder join that group.
            if (!byPath.TryGetValue(folder, out var group))
            {
                group = new FolderGroupModel
                {
                    Name        = folder,
                    Path        = folder,
                    Description = ResolveFolderDescription(folder, folder, descriptions, tagDescriptions),
                };

                byPath.Add(folder, group);
                unassigned.Add(group);
            }

            group.Endpoints.Add(endpoint);
        }

        // Auto groups follow the declared roots, in the order in which their first endpoint was
        // met.
        roots.AddRange(unassigned);
        // Declared folders that received no endpoints, directly or below, are removed here, so the
        // list can still end up empty and collapse to null.
        PruneEmpty(roots);

        return roots.Count > 0 ? roots : null;
    }

    /// <summary>
    /// Prunes children before testing the parent, so a parent whose children were all empty becomes
    /// childless and is then removed itself unless it holds endpoints. Example: Billing with child
    /// Invoices and no endpoints anywhere is removed entirely, while Billing holding one endpoint
    /// stays but loses Invoices.
    /// </summary>
    private static void PruneEmpty(List<FolderGroupModel> groups)
    {
        foreach (var group in groups)
        {
            PruneEmpty(group.Children);
        }

        groups.RemoveAll(g => g.Endpoints.Count == 0 && g.Children.Count == 0);
    }

    /// <summary>
    /// The eight OpenAPI operation keys. Other members of a path item, such as parameters, summary
    /// or servers, are skipped during extraction. Keys are lowercased before lookup, so "GET" also
    /// matches.
    /// </summary>
    private static readonly string[] HttpMethods =
        ["get", "post", "put", "delete", "patch", "head", "options", "trace"];

    /// <summary>
    /// Resolves a folder description. When no folder description exists for the path,
    /// the description of the OpenAPI tag with the folder's name is used.
    /// </summary>
    private static string? ResolveFolderDescription(
        string path,
        string name,
        Dictionary<string, string?> folderDescriptions,
        Dictionary<string, string?> tagDescriptions)
    {
        // The folder lookup uses the full path, while the tag fallback uses only the name, so a
        // nested folder Billing/Invoices can still take the description of a tag named Invoices. A
        // blank folder description counts as absent, and the method returns null when neither
        // source has an entry.
        if (folderDescriptions.TryGetValue(path, out var folderDescription)
            && !string.IsNullOrWhiteSpace(folderDescription))
        {
            return folderDescription;
        }

        return tagDescriptions.GetValueOrDefault(name);
    }

    /// <summary>
    /// Recursively turns an x-qualetro-folders array into FolderGroupModel nodes in document order,
    /// building each node's path from its parent's. As a side effect it registers every node in the
    /// shared byPath map. It returns only the nodes at this level; deeper nodes hang off their
    /// parents.
    /// </summary>
    private static List<FolderGroupModel> ParseFolders(
        JsonElement nodes,
        string parentPath,
        Dictionary<string, string?> descriptions,
        Dictionary<string, string?> tagDescriptions,
        Dictionary<string, FolderGroupModel> byPath)
    {
        var list = new List<FolderGroupModel>();

        foreach (var node in nodes.EnumerateArray())
        {
            // Entries that are not objects, or whose name is missing, not a string or blank, are
            // dropped together with any children they declare.
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var name = GetStringProperty(node, "name");

            if (name is null)
            {
                continue;
            }

            // Top-level nodes use the bare name and nested ones are joined with a slash, e.g.
            // Invoices under Billing becomes "Billing/Invoices".
            var path = parentPath.Length == 0
                ? name
                : $"{parentPath}/{name}";

            var model = new FolderGroupModel
            {
                Name        = name,
                Path        = path,
                Description = ResolveFolderDescription(
                    path,
                    name,
                    descriptions,
                    tagDescriptions),
            };

            // First-added wins when a folder path repeats.
            byPath.TryAdd(path, model);

            // Children are followed only when they form an array. A node with a duplicate path
            // still stays in the tree, but endpoints for that path go to the first node
            // registered, so the later node is pruned unless its descendants hold endpoints.
            if (node.TryGetProperty("children", out var children)
                && children.ValueKind == JsonValueKind.Array)
            {
                model.Children = ParseFolders(children, path, descriptions, tagDescriptions, byPath);
            }

            list.Add(model);
        }

        return list;
    }

    /// <summary>
    /// Parses the snapshot afresh on each call and returns the sorted flat list, or an empty list
    /// when the snapshot cannot be parsed. The document is disposed before the method returns.
    /// </summary>
    public List<EndpointModel> ExtractEndpoints(
        ApiSpecSnapshot snapshot)
    {
        using var doc = TryParseSnapshot(snapshot);

        return doc is not null
            ? ExtractEndpoints(snapshot, doc.RootElement)
            : [];
    }

    /// <summary>
    /// Returns a JsonDocument that the caller must dispose. It returns null after logging a warning
    /// when the snapshot text is blank, or an error when the text is not valid JSON.
    /// </summary>
    private JsonDocument? TryParseSnapshot(
        ApiSpecSnapshot snapshot)
        {
            if (string.IsNullOrWhiteSpace(
                snapshot.OpenApiSnapshot))
            {
                _logger.LogWarning(
                    "ApiSpecSnapshot {SpecName} (Id={SnapshotId}) has null/empty OpenApiSnapshot — cannot extract endpoints",
                    snapshot.SpecName,
                    snapshot.Id);

                return null;
            }

            _logger.LogDebug(
                "Parsing OpenAPI JSON for {SpecName}: {Length} characters",
                snapshot.SpecName,
                snapshot.OpenApiSnapshot.Length);

            try
            {
                return JsonDocument.Parse(
                    snapshot.OpenApiSnapshot);
            }
            catch (JsonException ex)
            {
                _logger.LogError(
                    ex,
                    "Failed to parse OpenAPI JSON for {SpecName} (Id={SnapshotId}): {Message}",
                    snapshot.SpecName,
                    snapshot.Id,
                    ex.Message);

                return null;
            }
        }

    private List<EndpointModel> ExtractEndpoints(
        ApiSpecSnapshot snapshot,
        JsonElement root)
    {
        // The list is built up in place. If a JsonException escapes the loop, whatever was
        // collected so far is returned without the snapshot's sort order applied.
        var endpoints = new List<EndpointModel>();

        try
        {
            // A spec without a paths object yields an empty list, and no sorting is attempted.
            if (!root.TryGetProperty(
                    "paths",
                    out var paths)
                || paths.ValueKind != JsonValueKind.Object)
            {
                return endpoints;
            }

            // Annotation keys take the form "METHOD path" with the method in upper case, e.g. "GET
            // /users/{id}".
            var annotations = ParseAnnotations(
                snapshot.EndpointAnnotations);

            foreach (var pathProp in
                     paths.EnumerateObject())
            {
                var path = pathProp.Name;

                // Path-level "parameters" member, shared by all operations on this
                // path (typically the path's variables). Parsed once here, then
                // applied to each operation below.
                List<ParameterModel>? pathLevelParameters = null;

                if (pathProp.Value.ValueKind == JsonValueKind.Object
                    && pathProp.Value.TryGetProperty("parameters", out var pathLevel)
                    && pathLevel.ValueKind == JsonValueKind.Array)
                {
                    // Items that are not objects are dropped; each remaining item, including a
                    // $ref to a shared parameter, goes through ParseParameter.
                    pathLevelParameters = pathLevel.EnumerateArray()
                        .Where(p => p.ValueKind == JsonValueKind.Object)
                        .Select(p => ParseParameter(p, root))
                        .ToList();
                }

                // Path items that are not objects are skipped entirely. This check comes after the
                // parameters step, whose own object test keeps that step from reading such items.
                if (pathProp.Value.ValueKind
                    != JsonValueKind.Object)
                {
                    continue;
                }

                // Members are visited in document order, so endpoints keep the spec's order until
                // the sort at the end.
                foreach (var methodProp in
                         pathProp.Value.EnumerateObject())
                {
                    var method = methodProp.Name.ToLowerInvariant();

                    if (!HttpMethods.Contains(method))
                    {
                        continue;
                    }

                    if (methodProp.Value.ValueKind
                        != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var endpoint = ParseEndpoint(
                        methodProp.Value,
                        method,
                        path,
                        root);

                    // Parameter inheritance: path-level parameters apply to every
                    // operation on the path unless the operation declares them itself.
                    if (pathLevelParameters is { Count: > 0 })
                    {
                        // Inherited parameters are matched by location and name ignoring case, so
                        // an operation's own parameter with the same key replaces the path-level
                        // one.
                        var existing = endpoint.Parameters
                            .Select(p => p.In + ":" + p.Name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

                        foreach (var inherited in pathLevelParameters)
                        {
                            if (!existing.Contains(inherited.In + ":" + inherited.Name))
                            {
                                // Each inherited parameter is inserted at the front, so path-level
                                // parameters [a, b] end up in reverse order ahead of the
                                // operation's own: b, a, then the rest.
                                endpoint.Parameters.Insert(0, inherited);
                            }
                        }
                    }

                    // The slug comes from the raw path and the lowercased method, e.g. get and
                    // /users/{id} give "get-users-id".
                    endpoint.Slug = GenerateEndpointSlug(
                        method,
                        path);

                    var descriptionKey =
                        $"{method.ToUpperInvariant()} {path}";

                    // The lookup is case-sensitive on the key, so an annotation stored under "get
                    // /users" would not match.
                    if (annotations.TryGetValue(
                            descriptionKey,
                            out var description))
                    {
                        endpoint.Annotation = description;
                    }

                    endpoints.Add(endpoint);
                }
            }

            // Sorting runs once after all paths are read, so an explicit order overrides document
            // order for the endpoints it lists.
            endpoints = ApplyEndpointSortOrders(
                endpoints,
                snapshot.EndpointSortOrders);
        }
        catch (JsonException ex)
        {
            _logger.LogError(
                ex,
                "Failed to parse OpenAPI JSON for {SpecName} (Id={SnapshotId}): {Message}",
                snapshot.SpecName,
                snapshot.Id,
                ex.Message);
        }

        return endpoints;
    }

    /// <summary>
    /// Maps one operation object into an EndpointModel with its parameters, request body and
    /// responses. Only a literal true sets IsDeprecated. A member of the wrong JSON kind leaves the
    /// matching property at the model's default.
    /// </summary>
    private static EndpointModel ParseEndpoint(
        JsonElement operation,
        string method,
        string path,
        JsonElement root)
        {
            var model = new EndpointModel
            {
                Method      = method.ToUpperInvariant(),
                Path        = path,
                Summary     = GetStringProperty(
                              operation,
                              "summary"),
                Description = GetStringProperty(
                              operation,
                              "description"),
                OperationId = GetStringProperty(
                              operation,
                              "operationId"),
                IsDeprecated = operation.TryGetProperty(
                                   "deprecated",
                                   out var dep)
                               && dep.ValueKind == JsonValueKind.True,
                FolderPath   = GetStringProperty(
                               operation,
                               "x-qualetro-folder-path"),
            };

            // Tags
            if (operation.TryGetProperty(
                    "tags",
                    out var tags)
                && tags.ValueKind
                    == JsonValueKind.Array)
            {
                // Non-string tag entries are skipped, so the first usable tag decides the
                // endpoint's tag group.
                model.Tags = tags
                    .EnumerateArray()
                    .Where(t => t.ValueKind
                        == JsonValueKind.String)
                    .Select(t => t.GetString()!)
                    .ToList();
            }

            // Parameters
            if (operation.TryGetProperty(
                    "parameters",
                    out var parameters)
                && parameters.ValueKind
                    == JsonValueKind.Array)
            {
                // The set keeps the first parameter for each location and name pair, compared
                // ignoring case, and drops later duplicates in the same operation. Keys are taken
                // after $ref resolution, so a reference and an inline parameter with the same name
                // also collapse into one.
                var seen = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);

                model.Parameters = parameters
                    .EnumerateArray()
                    .Where(p => p.ValueKind
                        == JsonValueKind.Object)
                    .Select(p =>
                        ParseParameter(p, root))
                    .Where(p => seen.Add(
                        p.In + ":" + p.Name))
                    .ToList();
            }

            // Request body
            if (operation.TryGetProperty(
                    "requestBody",
                    out var reqBody)
                && reqBody.ValueKind
                    == JsonValueKind.Object)
            {
                model.RequestBody =
                    ParseRequestBody(
                        reqBody,
                        root);
            }

            // Responses
            if (operation.TryGetProperty(
                    "responses",
                    out var responses)
                && responses.ValueKind
                    == JsonValueKind.Object)
            {
                // Each response keeps its status key as written, such as "200" or "default", in
                // document order; entries that are not objects are skipped.
                model.Responses = responses
                    .EnumerateObject()
                    .Where(r => r.Value.ValueKind
                        == JsonValueKind.Object)
                    .Select(r =>
                        ParseResponse(
                            r.Name,
                            r.Value,
                            root))
                    .ToList();
            }

            return model;
        }

    /// <summary>
    /// One level of $ref is followed. If the target is missing or not local, the reference object
    /// itself is read, which then yields an empty Name and In unless it also carries those members.
    /// </summary>
    private static ParameterModel ParseParameter(
        JsonElement param,
        JsonElement root)
    {
        // Resolve $ref on the parameter object.
        if (param.TryGetProperty(
                "$ref",
                out var refProp)
            && refProp.GetString() is { } refPath
            && ResolveRef(
                root,
                refPath) is { } secondary)
        {
            param = secondary;
        }

        // Missing or blank name and in become empty strings; two such parameters share the key ":"
        // and only the first survives de-duplication.
        var model = new ParameterModel
        {
            Name = GetStringProperty(param, "name")
                   ?? string.Empty,
            In   = GetStringProperty(param, "in")
                   ?? string.Empty,
            Description = GetStringProperty(
                          param,
                          "description"),
            Required = param.TryGetProperty(
                       "required",
                       out var req)
                       && req.ValueKind == JsonValueKind.True,
        };

        // The schema is passed on whatever its JSON kind; ParseSchema turns a non-object into a
        // plain object placeholder.
        if (param.TryGetProperty(
                "schema",
                out var schema))
        {
            model.Schema = ParseSchema(
                schema,
                root);
        }

        return model;
    }

    /// <summary>
    /// Follows one level of $ref like ParseParameter, then records only the first media type under
    /// content. Example: content with application/json, then application/xml, gives ContentType
    /// application/json and that entry's schema. The first type is recorded even when it has no
    /// schema, which leaves Schema unset.
    /// </summary>
    private static RequestBodyModel
        ParseRequestBody(
            JsonElement reqBody,
            JsonElement root)
        {
            // Resolve $ref on the request body object.
            if (reqBody.TryGetProperty(
                    "$ref",
                    out var refProp)
                && refProp.GetString() is { } refPath
                && ResolveRef(
                    root,
                    refPath) is { } secondary)
            {
                reqBody = secondary;
            }

            var model = new RequestBodyModel
            {
                Description = GetStringProperty(
                              reqBody,
                              "description"),
                Required = reqBody.TryGetProperty(
                           "required",
                           out var req)
                           && req.ValueKind == JsonValueKind.True,
            };

            if (reqBody.TryGetProperty(
                    "content",
                    out var content)
                && content.ValueKind
                    == JsonValueKind.Object)
            {
                foreach (var mediaType in
                         content.EnumerateObject())
                {
                    model.ContentType =
                        mediaType.Name;

                    if (mediaType.Value
                        .TryGetProperty(
                            "schema",
                            out var schema))
                    {
                        model.Schema =
                            ParseSchema(
                                schema,
                                root);
                    }

                    break; // first content type only
                }
            }

            return model;
        }

    /// <summary>
    /// Resolves one level of $ref, then reads the description and the schema of the first media
    /// type only. Unlike the request body, the media type name itself is not kept.
    /// </summary>
    private static ResponseModel ParseResponse(
        string statusCode,
        JsonElement response,
        JsonElement root)
    {
        var resolved = response;

        // Resolve $ref on the response object.
        if (response.TryGetProperty(
                "$ref",
                out var refProp)
            && refProp.GetString() is { } refPath
            && ResolveRef(
                root,
                refPath) is { } secondary)
        {
            resolved = secondary;
        }

        var model = new ResponseModel
        {
            StatusCode  = statusCode,
            Description = GetStringProperty(
                          resolved,
                          "description"),
        };

        if (resolved.TryGetProperty(
                "content",
                out var content)
            && content.ValueKind
                == JsonValueKind.Object)
        {
            foreach (var mediaType in
                     content.EnumerateObject())
            {
                if (mediaType.Value
                    .TryGetProperty(
                        "schema",
                        out var schema))
                {
                    model.Schema =
                        ParseSchema(schema, root);
                }
                // Stops after the first media type whether or not it had a schema.
                break;
            }
        }

        return model;
    }

    /// <summary>
    /// Recursive schema walker. depth rises by one for each followed $ref, property and items step,
    /// and past 10 a bare object placeholder is returned, which ends recursion for self-referencing
    /// schemas. Example: starting from a $ref to User, whose manager property refers back to User,
    /// User is parsed at depths 1, 3, 5, 7 and 9, and the visit at 11 returns the placeholder.
    /// </summary>
    private static SchemaModel? ParseSchema(
        JsonElement schema,
        JsonElement root,
        int depth = 0)
    {
        if (depth > 10)
        {
            return new SchemaModel
            {
                Type = "object"
            };
        }

        // Non-object schemas, such as boolean true or false schemas, also become a placeholder
        // object.
        if (schema.ValueKind
            != JsonValueKind.Object)
        {
            return new SchemaModel
            {
                Type = "object"
            };
        }

        // Resolve $ref.
        if (schema.TryGetProperty(
                "$ref",
                out var refProp)
            && refProp.GetString() is { } refPath)
        {
            // Members placed next to $ref are ignored; only the target is read.
            if (ResolveRef(
                    root,
                    refPath) is { } secondary)
            {
                var resolved = ParseSchema(
                    secondary,
                    root,
                    depth + 1);

                // When references chain, the innermost name wins: a schema referring to B, where B
                // itself refers to a concrete C, gets RefName "C", because the inner call sets it
                // first and ??= keeps it. For "#/components/schemas/User" the name is "User".
                resolved!.RefName ??=
                    refPath.Split('/').LastOrDefault();

                return resolved;
            }

            // External references, or ones that point nowhere, keep only the raw Ref string and no
            // Type.
            return new SchemaModel
            {
                Ref = refPath
            };
        }

        // Type falls back to "object" when it is missing or not a single string, so an OpenAPI 3.1
        // type array such as ["string","null"] also reads as object.
        var model = new SchemaModel
        {
            Type = GetStringProperty(
                       schema,
                       "type")
                   ?? "object",
            Format = GetStringProperty(
                       schema,
                       "format"),
            Description = GetStringProperty(
                          schema,
                          "description"),
        };

        // Enum
        if (schema.TryGetProperty(
                "enum",
                out var enumProp)
            && enumProp.ValueKind
                == JsonValueKind.Array)
        {
            // Entries are converted with JsonElement.ToString, so string values appear without
            // quotes and numbers appear as their JSON text.
            model.Enum = enumProp
                .EnumerateArray()
                .Select(e => e.ToString())
                .ToList();
        }

        // Properties (object)
        if (schema.TryGetProperty(
                "properties",
                out var props)
            && props.ValueKind
                == JsonValueKind.Object)
        {
            // Required names come from this schema only. A null entry is skipped, and names that
            // are not present under properties still appear in Required.
            var required =
                new HashSet<string>();

            if (schema.TryGetProperty(
                    "required",
                    out var reqArr)
                && reqArr.ValueKind
                    == JsonValueKind.Array)
            {
                foreach (var r in
                         reqArr.EnumerateArray())
                {
                    if (r.GetString()
                        is { } rName)
                    {
                        required.Add(rName);
                    }
                }
            }

            model.Required =
                [.. required];

            // Properties keep document order, and each one is parsed one level deeper.
            model.Properties = props
                .EnumerateObject()
                .Select(p => new
                    SchemaPropertyModel
                {
                    Name     = p.Name,
                    Schema   = ParseSchema(
                                   p.Value,
                                   root,
                                   depth + 1),
                    IsRequired =
                        required.Contains(
                            p.Name),
                })
                .ToList();
        }

        // Array items
        if (schema.TryGetProperty(
                "items",
                out var itemsProp))
        {
            // items is parsed whatever its kind, so a non-object items value becomes an object
            // placeholder.
            model.Items = ParseSchema(
                itemsProp,
                root,
                depth + 1);
        }

        return model;
    }

    /// <summary>
    /// Follows a local reference from the document root one property name at a time, e.g.
    /// "#/components/schemas/User" walks components, schemas, then User. Anything not starting with
    /// "#/", such as a reference to another file, returns null, as does any segment that is
    /// missing.
    /// </summary>
    private static JsonElement? ResolveRef(
        JsonElement root,
        string refPath)
    {
        if (!refPath.StartsWith("#/"))
        {
            return null;
        }

        var segments = refPath[2..]
            .Split('/');

        var current = root;

        foreach (var segment in segments)
        {
            if (current.TryGetProperty(
                    segment,
                    out var next))
            {
                current = next;
            }
            else
            {
                return null;
            }
        }

        return current;
    }

    /// <summary>
    /// Reads a flat JSON object of string values into a lookup; it serves both endpoint annotations
    /// and folder descriptions. Blank input, JSON null, or anything that fails to deserialize, such
    /// as a non-string value, gives an empty map instead of an error.
    /// </summary>
    private static Dictionary<string, string?>
        ParseAnnotations(
            string? annotationsJson)
    {
        if (string.IsNullOrWhiteSpace(
            annotationsJson))
        {
            return new();
        }

        try
        {
            return JsonSerializer
                       .Deserialize<
                           Dictionary<
                               string,
                               string?>>(
                           annotationsJson)
                   ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// Expects a JSON array of endpoint keys in display order. Each endpoint is looked up first by
    /// its EndpointSortKeys key, then by the plain "METHOD path" form such as "GET /users", with
    /// case-sensitive matching. Unlisted endpoints move to the end, and the stable OrderBy keeps
    /// document order among ties. Blank, empty or malformed input returns the list unchanged.
    /// </summary>
    private static List<EndpointModel>
        ApplyEndpointSortOrders(
            List<EndpointModel> endpoints,
            string? sortOrdersJson)
    {
        if (string.IsNullOrWhiteSpace(sortOrdersJson))
        {
            return endpoints;
        }

        try
        {
            var sortedKeys = JsonSerializer
                .Deserialize<List<string>>(sortOrdersJson);

            if (sortedKeys is null || sortedKeys.Count == 0)
            {
                return endpoints;
            }

            var orderMap = sortedKeys
                .Select((id, index) => (id, index))
                .ToDictionary(x => x.id, x => x.index);

            return endpoints
                .OrderBy(e =>
                    orderMap.TryGetValue(
                        EndpointSortKeys.ForEndpoint(
                            e.Method,
                            e.Path),
                        out var idx)
                        ? idx
                        : orderMap.TryGetValue(
                            e.Method + " " + e.Path,
                            out var legacyIdx)
                            ? legacyIdx
                            : int.MaxValue)
                .ToList();
        }
        catch (JsonException)
        {
            return endpoints;
        }
    }

    /// <summary>
    /// Applies the same scheme to tag groups by name, but matches ignoring case. Unlisted groups
    /// follow the listed ones and keep the order they arrived in.
    /// </summary>
    private static List<TagGroupModel>
        ApplyTagSortOrders(
            List<TagGroupModel> tags,
            string? sortOrdersJson)
    {
        if (string.IsNullOrWhiteSpace(
            sortOrdersJson))
        {
            return tags;
        }

        try
        {
            var sortedNames = JsonSerializer
                .Deserialize<List<string>>(
                    sortOrdersJson);

            if (sortedNames is null
                || sortedNames.Count == 0)
            {
                return tags;
            }

            var orderMap = sortedNames
                .Select((name, index) =>
                    (name, index))
                .ToDictionary(
                    x => x.name,
                    x => x.index,
                    StringComparer.OrdinalIgnoreCase);

            return tags
                .OrderBy(t =>
                    orderMap.TryGetValue(
                        t.Name,
                        out var idx)
                        ? idx
                        : int.MaxValue)
                .ToList();
        }
        catch (JsonException)
        {
            return tags;
        }
    }

    /// <summary>
    /// Reads the ordered root "tags" array (name + description) so tag groups can be
    /// ordered and described by it rather than by insertion order.
    /// </summary>
    private static List<(string name, string? description)> ParseRootTags(
        JsonElement root)
    {
        // Entries that are not objects or lack a non-blank name are skipped. Repeated names are
        // all kept, and callers decide which one counts.
        var result = new List<(string, string?)>();

        if (!root.TryGetProperty("tags", out var tags)
            || tags.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var tag in tags.EnumerateArray())
        {
            if (tag.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var name = GetStringProperty(tag, "name");

            if (name is not null)
            {
                result.Add((name, GetStringProperty(tag, "description")));
            }
        }

        return result;
    }

    /// <summary>
    /// Drops the leading slash, turns the remaining slashes into hyphens, strips braces, then
    /// lowercases. Example: POST and "/Users/{userId}/Orders" give "post-users-userid-orders".
    /// </summary>
    internal static string GenerateEndpointSlug(
        string method,
        string path)
    {
        var cleaned = path
            .TrimStart('/')
            .Replace("/", "-")
            .Replace("{", "")
            .Replace("}", "");

        return $"{method.ToLowerInvariant()}-{cleaned.ToLowerInvariant()}";
    }

    /// <summary>
    /// Returns null for a missing member, a non-string value or a blank string, so callers only
    /// ever see non-blank text and can use ?? for their defaults.
    /// </summary>
    private static string? GetStringProperty(
        JsonElement element,
        string property)
    {
        if (element.TryGetProperty(
                property,
                out var prop)
            && prop.ValueKind
                == JsonValueKind.String)
        {
            var value = prop.GetString();

            return string.IsNullOrWhiteSpace(value)
                ? null
                : value;
        }

        return null;
    }
}
