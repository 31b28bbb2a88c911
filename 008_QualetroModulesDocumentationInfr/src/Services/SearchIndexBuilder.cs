using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.Documentation.Infrastructure.Services
{
    public partial class SearchIndexBuilder
    {
        private readonly DocumentationDbContext _dbContext;

        /// <summary>
        /// This limit counts characters after tags are stripped and whitespace is collapsed, not
        /// characters of the raw content.
        /// </summary>
        private const int MaxContentLength = 500;

        private static readonly JsonSerializerOptions SerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        };

        private static readonly string[] HttpMethods =
            ["get", "post", "put", "delete", "patch", "head", "options", "trace"];

        public SearchIndexBuilder(DocumentationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Builds the search index for a DocVersion by extracting pages, API spec endpoints,
        /// and folders into a fat JSON index. Returns null if no items found.
        /// </summary>
        public async Task<string?> BuildIndexAsync(long versionId, CancellationToken ct = default)
        {
            // Items are ordered as all pages, then all folders, then endpoints spec by spec, in
            // the order the queries returned them.
            var items = new List<SearchIndexItem>();

            // 1. Query all non-deleted pages for this version
            var pages = await _dbContext.DocPages
                .Where(p => p.DocVersionId == versionId && !p.IsDeleted)
                .Select(p => new { p.Id, p.PublicId, p.Title, p.Slug, p.Content })
                .ToListAsync(ct);

            // 2. Query all non-deleted folders for this version
            var folders = await _dbContext.DocFolders
                .Where(f => f.DocVersionId == versionId && !f.IsDeleted)
                .Select(f => new { f.Id, f.PublicId, f.Name, f.Slug, f.Description })
                .ToListAsync(ct);

            // 3. Query all non-deleted tree items for folder path building
            var treeItems = await _dbContext.DocTreeItems
                .Where(t => t.DocVersionId == versionId && !t.IsDeleted)
                .Select(t => new { t.ReferenceId, t.Type, t.ParentFolderId })
                .ToListAsync(ct);

            // 4. Query all non-deleted API spec snapshots for this version
            var snapshots = await _dbContext.ApiSpecSnapshots
                .Where(s => s.DocVersionId == versionId && !s.IsDeleted)
                .Select(s => new { s.Id, s.PublicId, s.SpecName, s.OpenApiSnapshot })
                .ToListAsync(ct);

            // Build lookup dictionaries for folder path building
            var folderLookup = folders.ToDictionary(f => f.Id, f => f.Name);
            // Folder tree items are keyed by ReferenceId, so each folder may have only one live
            // tree item in a version; ToDictionary throws on a duplicate key. The same holds for
            // pages and spec snapshots below.
            var folderTreeLookup = treeItems
                .Where(t => t.Type == DocTreeItemType.Folder)
                .ToDictionary(t => t.ReferenceId, t => t.ParentFolderId);

            // Build a dictionary from page/snapshot id to tree item parent folder id
            var pageTreeLookup = treeItems
                .Where(t => t.Type == DocTreeItemType.Page)
                .ToDictionary(t => t.ReferenceId, t => t.ParentFolderId);

            var specTreeLookup = treeItems
                .Where(t => t.Type == DocTreeItemType.SpecSnapshot)
                .ToDictionary(t => t.ReferenceId, t => t.ParentFolderId);

            // 5. Map pages to SearchIndexItems
            foreach (var page in pages)
            {
                // When the page has no tree item, folderParentId stays at its default of null, and
                // the page gets an empty folder path.
                pageTreeLookup.TryGetValue(page.Id, out var folderParentId);
                var folderPath = BuildFolderPath(folderParentId, folderLookup, folderTreeLookup);
                items.Add(new SearchIndexItem
                {
                    Id = $"page-{page.PublicId}",
                    Type = "page",
                    Title = page.Title,
                    Slug = page.Slug,
                    Content = StripAndTruncate(page.Content),
                    Path = "/" + page.Slug,
                    FolderPath = folderPath
                });
            }

            // 6. Map folders to SearchIndexItems
            foreach (var folder in folders)
            {
                // A folder's own path is its parent chain only and excludes its own name.
                folderTreeLookup.TryGetValue(folder.Id, out var parentFolderId);
                var folderPath = BuildFolderPath(parentFolderId, folderLookup, folderTreeLookup);
                items.Add(new SearchIndexItem
                {
                    Id = $"folder-{folder.PublicId}",
                    Type = "folder",
                    Title = folder.Name,
                    Slug = folder.Slug,
                    Description = folder.Description,
                    Path = "/" + folder.Slug,
                    FolderPath = folderPath
                });
            }

            // 7. Map API spec snapshots — extract endpoints from OpenAPI JSON
            foreach (var snapshot in snapshots)
            {
                // Every endpoint from a snapshot shares the snapshot's folder path.
                specTreeLookup.TryGetValue(snapshot.Id, out var parentFolderId);
                var folderPath = BuildFolderPath(parentFolderId, folderLookup, folderTreeLookup);
                var endpoints = ExtractEndpoints(snapshot.PublicId, snapshot.SpecName, snapshot.OpenApiSnapshot, folderPath);
                items.AddRange(endpoints);
            }

            // Return null if no items
            if (items.Count == 0)
            {
                // Returning null instead of an empty index lets callers tell "no content" apart
                // from a real index.
                return null;
            }

            var index = new SearchIndexDocument { Items = items };
            // Null properties are omitted, so pages carry Content but no Description, and
            // endpoints carry Method. FolderPath is never null, so it is always written, as "" for
            // top-level items.
            return JsonSerializer.Serialize(index, SerializerOptions);
        }

        /// <summary>
        /// Builds a folder path string by walking up the ParentFolderId chain.
        /// Returns something like "guides / authentication" or empty string for top-level items.
        /// </summary>
        private static string BuildFolderPath(
            long? parentFolderId,
            Dictionary<long, string> folderLookup,
            Dictionary<long, long?> folderTreeLookup)
        {
            if (parentFolderId is null)
            {
                return string.Empty;
            }

            var pathParts = new List<string>();
            var currentFolderId = parentFolderId;
            var visited = new HashSet<long>();

            // Walk up the folder tree, guarding against cycles
            while (currentFolderId is not null)
            {
                // A repeated id means the parent chain loops. The walk stops before adding any
                // folder twice.
                if (!visited.Add(currentFolderId.Value))
                {
                    break; // Cycle detected, stop
                }

                // A parent that is deleted or outside this version ends the path early. Names
                // already collected are kept, so the path shows only the nearest folders.
                if (!folderLookup.TryGetValue(currentFolderId.Value, out var folderName))
                {
                    break; // Folder not found, stop
                }

                pathParts.Add(folderName);
                // A folder with no tree item leaves currentFolderId null, which ends the walk, so
                // that folder is treated as top-level.
                folderTreeLookup.TryGetValue(currentFolderId.Value, out currentFolderId);
            }

            // Names are collected from the nearest folder up to the root, so they are reversed for
            // display. For example, a page in "auth" under "guides" collects ["auth", "guides"],
            // which becomes "guides / auth".
            pathParts.Reverse();
            return string.Join(" / ", pathParts);
        }

        /// <summary>
        /// Strips HTML tags from content, collapses whitespace, trims, and truncates to 500 chars.
        /// Returns null if the content is null or empty after stripping.
        /// </summary>
        internal static string? StripAndTruncate(string? content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            // Strip HTML tags
            var stripped = HtmlTagRegex().Replace(content, " ");
            // Collapse whitespace and trim
            stripped = WhitespaceRegex().Replace(stripped, " ").Trim();
            // Content made only of tags and whitespace ends up empty here and is dropped, so it is
            // not indexed as a blank string.
            if (string.IsNullOrWhiteSpace(stripped))
            {
                return null;
            }

            // Truncate to 500 chars
            return stripped.Length > MaxContentLength ? stripped[..MaxContentLength] : stripped;
        }

        /// <summary>
        /// Tags are replaced with a space rather than removed so that words in adjacent elements
        /// stay apart. For example, "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;" becomes " a  b " and
        /// then "a b" after collapsing.
        /// </summary>
        [GeneratedRegex(@"<[^>]+>")]
        private static partial Regex HtmlTagRegex();

        [GeneratedRegex(@"\s+")]
        private static partial Regex WhitespaceRegex();

        /// <summary>
        /// Parses the spec's openApiSnapshot JSON and extracts individual endpoint SearchIndexItems.
        /// Each endpoint becomes a separate search result so users can find e.g. "POST /v1/teams".
        /// </summary>
        private static List<SearchIndexItem> ExtractEndpoints(
            Guid specPublicId,
            string specName,
            string? openApiJson,
            string specFolderPath)
        {
            var endpoints = new List<SearchIndexItem>();
            try
            {
                // A missing snapshot parses as an empty object and yields no endpoints, instead of
                // throwing.
                using var doc = JsonDocument.Parse(openApiJson ?? "{}");
                var root = doc.RootElement;

                if (!root.TryGetProperty("paths", out var pathsElement) ||
                    pathsElement.ValueKind != JsonValueKind.Object)
                {
                    return endpoints;
                }

                foreach (var pathProp in pathsElement.EnumerateObject())
                {
                    var path = pathProp.Name;
                    if (pathProp.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    foreach (var methodProp in pathProp.Value.EnumerateObject())
                    {
                        var method = methodProp.Name.ToLowerInvariant();
                        // Path-item keys that are not operations, such as "parameters", "summary"
                        // or "servers", are skipped. The name is lowercased first, so "GET" is
                        // also accepted.
                        if (!HttpMethods.Contains(method))
                        {
                            continue;
                        }

                        if (methodProp.Value.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }

                        var operation = methodProp.Value;
                        var summary = GetJsonStringProperty(operation, "summary");
                        var opDescription = GetJsonStringProperty(operation, "description");

                        // The summary is preferred because it is shorter. The description is used
                        // only when the summary is missing or blank.
                        var description = summary ?? opDescription;

                        // Append parameter names/descriptions to endpoint content
                        var paramsText = ExtractParameterText(operation);
                        // Parameter text is appended to whichever text exists, so an operation
                        // with only parameters is still searchable by their names.
                        if (paramsText is not null && description is not null)
                        {
                            description = $"{description} {paramsText}";
                        }
                        else if (paramsText is not null)
                        {
                            description = paramsText;
                        }

                        var specSlug = NavigationBuilder.GenerateSlug(specName);
                        // Braces are dropped and slashes become dashes. For example,
                        // "/v1/teams/{id}" becomes "v1-teams-id", giving Id
                        // "endpoint-{guid}-get-v1-teams-id" and Path
                        // "/api/{specSlug}/get-v1-teams-id".
                        var pathSlug = path.TrimStart('/').Replace("/", "-").Replace("{", "").Replace("}", "");

                        endpoints.Add(new SearchIndexItem
                        {
                            Id = $"endpoint-{specPublicId}-{method}-{pathSlug}",
                            Type = "endpoint",
                            Title = $"{method.ToUpperInvariant()} {path}",
                            Description = description,
                            Path = $"/api/{specSlug}/{method}-{pathSlug}",
                            FolderPath = specFolderPath,
                            Method = method.ToUpperInvariant()
                        });
                    }
                }
            }
            catch (JsonException)
            {
                // Skip malformed JSON — return whatever endpoints we found so far
            }
            // Malformed JSON is caught above and yields whatever was collected before the
            // exception, usually an empty list, so one bad spec never fails the whole index.
            return endpoints;
        }

        /// <summary>
        /// Extracts parameter names and descriptions from an OpenAPI operation's parameters array.
        /// Returns a combined string for search indexing, or null if no parameters found.
        /// </summary>
        private static string? ExtractParameterText(JsonElement operation)
        {
            if (!operation.TryGetProperty("parameters", out var parametersElement) ||
                parametersElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var parts = new List<string>();

            foreach (var param in parametersElement.EnumerateArray())
            {
                var name = GetJsonStringProperty(param, "name");
                if (name is not null)
                {
                    parts.Add(name);
                }

                var paramDescription = GetJsonStringProperty(param, "description");
                if (paramDescription is not null)
                {
                    parts.Add(paramDescription);
                }
            }

            // Null rather than "" tells the caller there is nothing to append.
            return parts.Count > 0 ? string.Join(" ", parts) : null;
        }

        /// <summary>
        /// Returns the value of a string property of the element.
        /// Returns null if the property is missing, not a string, or blank.
        /// </summary>
        private static string? GetJsonStringProperty(JsonElement element, string property)
        {
            if (element.TryGetProperty(property, out var prop) &&
                   prop.ValueKind == JsonValueKind.String)
            {
                var val = prop.GetString();
                // A blank string is treated as missing, so the summary falls back to the
                // description.
                return string.IsNullOrWhiteSpace(val) ? null : val;
            }
            return null;
        }

        internal class SearchIndexDocument
        {
            public List<SearchIndexItem> Items { get; set; } = new();
        }

        internal class SearchIndexItem
        {
            public string? Id { get; set; }

            public string? Type { get; set; }

            public string? Title { get; set; }

            public string? Slug { get; set; }

            public string? Content { get; set; }

            public string? Description { get; set; }

            public string? Path { get; set; }

            public string? Method { get; set; }

            /// <summary>
            /// This defaults to empty rather than null so top-level items still emit "folderPath":
            /// "".
            /// </summary>
            public string FolderPath { get; set; } = string.Empty;
        }
    }
}
