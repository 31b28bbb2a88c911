/*
 * Loads the documentation tree for one version of a project's documentation and returns it as
 * nested node DTOs. Handle resolves the project, then the documentation, then the version, each
 * lookup scoped by the id found before it, and throws NotFoundException when the documentation or
 * version is missing or soft-deleted. It then reads the version's tree items and fetches the
 * referenced pages, folders and spec snapshots with one keyed query per kind. It also asks the API
 * design module for the latest published version of each source spec. BuildChildren assembles the
 * nested result recursively from items grouped by parent folder, and BuildSpecSnapshotNode builds
 * the spec nodes.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetDocTree;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Builds the tree with one query for tree items, one batch query per referenced entity kind,
/// then in-memory assembly.
/// </summary>
public class GetDocTreeQueryHandler : IQueryHandler<GetDocTreeQuery, DocTreeResponse>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    /// <summary>
    /// Supplies the latest published version per source spec, and is called only when at least one
    /// spec snapshot was loaded.
    /// </summary>
    private readonly IApiDesignSpecMetadata _apiDesignModule;

    public GetDocTreeQueryHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignSpecMetadata apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<DocTreeResponse> Handle(GetDocTreeQuery request, CancellationToken cancellationToken)
    {
        // The project id obtained here scopes the documentation lookup, so a documentation id
        // belonging to another project yields not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Only the internal Id is projected, because it is the key for the version lookup and,
        // through it, for every later query.
        var documentation = await _dbContext.Documentations
            .AsNoTracking()
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation == null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // Filtering by DocumentationId ties the version to the documentation just found, so a
        // version of another documentation is reported as not found.
        var version = await _dbContext.DocVersions
            .AsNoTracking()
            .Where(v => v.PublicId == request.VersionPublicId && v.DocumentationId == documentation.Id && !v.IsDeleted)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        var items = await _dbContext.DocTreeItems
            .AsNoTracking()
            .Where(t => t.DocVersionId == version.Id && !t.IsDeleted)
            .OrderBy(t => t.ParentFolderId)
            .ThenBy(t => t.SortOrder)
            .ToListAsync(cancellationToken);

        // An empty version returns an empty list without querying the referenced-entity tables or
        // calling the API design module.
        if (items.Count == 0)
        {
            return new DocTreeResponse(new List<DocTreeNodeDto>());
        }

        // Batch-fetch referenced entities
        var pageIds = items.Where(t => t.Type == DocTreeItemType.Page).Select(t => t.ReferenceId).ToHashSet();
        // Sets remove duplicate references, so two items pointing at the same folder cost only one
        // row in the query.
        var folderIds = items.Where(t => t.Type == DocTreeItemType.Folder).Select(t => t.ReferenceId).ToHashSet();
        var specIds = items.Where(t => t.Type == DocTreeItemType.SpecSnapshot).Select(t => t.ReferenceId).ToHashSet();

        // Each lookup skips its query when no item of that kind exists. Soft-deleted targets are
        // filtered out, and any item whose target is absent from the dictionary is later dropped
        // from the tree.
        var pages = pageIds.Count == 0
            ? new Dictionary<long, PageProjection>()
            : await _dbContext.DocPages
                .AsNoTracking()
                .Where(p => pageIds.Contains(p.Id) && !p.IsDeleted)
                .Select(p => new PageProjection(p.Id, p.PublicId, p.Title, p.Slug, p.PageType, p.Icon))
                .ToDictionaryAsync(p => p.Id, cancellationToken);

        var folders = folderIds.Count == 0
            ? new Dictionary<long, FolderProjection>()
            : await _dbContext.DocFolders
                .AsNoTracking()
                .Where(f => folderIds.Contains(f.Id) && !f.IsDeleted)
                .Select(f => new FolderProjection(f.Id, f.PublicId, f.Name, f.Slug, f.Icon, f.IsSection, f.RowVersion))
                .ToDictionaryAsync(f => f.Id, cancellationToken);

        var specSnapshots = specIds.Count == 0
            ? new Dictionary<long, SpecProjection>()
            : await _dbContext.ApiSpecSnapshots
                .AsNoTracking()
                .Where(s => specIds.Contains(s.Id) && !s.IsDeleted)
                .Select(s => new SpecProjection(
                    s.Id, s.PublicId, s.SpecName, s.SourceVersionNumber, s.OpenApiSnapshot,
                    s.PlaygroundEnabled, s.AutoSyncEnabled, s.EndpointCount,
                    s.SourceSpecId, s.SourceVersionId, s.EndpointAnnotations, s.EndpointSortOrders, s.TagSortOrders,
                    s.FolderDescriptions))
                .ToDictionaryAsync(s => s.Id, cancellationToken);

        // Resolve latest published version per source spec
        IReadOnlyDictionary<long, LatestPublishedVersionInfo> latestVersions = new Dictionary<long, LatestPublishedVersionInfo>();
        // Distinct keeps the batch call to one entry per source spec, even when several snapshots
        // come from the same spec.
        if (specSnapshots.Count > 0)
        {
            var sourceSpecIds = specSnapshots.Values.Select(s => s.SourceSpecId).Distinct().ToList();
            latestVersions = await _apiDesignModule.GetLatestPublishedVersionsAsync(sourceSpecIds, cancellationToken);
        }

        // Group items by parent
        var grouped = new Dictionary<long, List<DocTreeItem>>();
        // Root items have a null ParentFolderId and are keyed by -1, which BuildChildren uses as
        // the root key. For example, items with parents null, null and 7 give group -1 with two
        // items sorted by SortOrder and group 7 with one item.
        foreach (var group in items.GroupBy(t => t.ParentFolderId ?? -1L))
        {
            grouped[group.Key] = group.OrderBy(t => t.SortOrder).ToList();
        }

        var rootChildren = BuildChildren(-1L, grouped, pages, folders, specSnapshots, latestVersions);
        return new DocTreeResponse(rootChildren);
    }

    /// <summary>
    /// Returns the siblings under parentKey in SortOrder. A folder item recurses with its
    /// ReferenceId, so children are matched on a ParentFolderId equal to the folder entity's id,
    /// not the tree item's id. An item whose referenced page, folder or snapshot was not loaded
    /// produces no node, and for a folder its whole subtree is left out. Folder RowVersion bytes
    /// are sent as Base64 text.
    /// </summary>
    private List<DocTreeNodeDto> BuildChildren(
        long parentKey,
        Dictionary<long, List<DocTreeItem>> groupedByParent,
        Dictionary<long, PageProjection> pages,
        Dictionary<long, FolderProjection> folders,
        Dictionary<long, SpecProjection> specSnapshots,
        IReadOnlyDictionary<long, LatestPublishedVersionInfo> latestVersions)
    {
        if (!groupedByParent.TryGetValue(parentKey, out var siblings))
        {
            return new List<DocTreeNodeDto>();
        }

        var nodes = new List<DocTreeNodeDto>(siblings.Count);
        foreach (var item in siblings)
        {
            // The when guards make a failed dictionary lookup fall through to the discard arm,
            // which yields null instead of throwing.
            DocTreeNodeDto? node = item.Type switch
            {
                DocTreeItemType.Page when pages.TryGetValue(item.ReferenceId, out var page) => new DocTreeNodeDto(
                    item.PublicId, "page", item.SortOrder,
                    Page: new DocTreePageDto(page.PublicId, page.Title, page.Slug, page.PageType, page.Icon),
                    Folder: null,
                    SpecSnapshot: null),

                DocTreeItemType.Folder when folders.TryGetValue(item.ReferenceId, out var folder) => new DocTreeNodeDto(
                    item.PublicId, "folder", item.SortOrder,
                    Page: null,
                    Folder: new DocTreeFolderDto(
                        folder.PublicId,
                        folder.Name,
                        folder.Slug,
                        folder.Icon,
                        folder.IsSection,
                        BuildChildren(item.ReferenceId, groupedByParent, pages, folders, specSnapshots, latestVersions),
                        Convert.ToBase64String(folder.RowVersion)),
                    SpecSnapshot: null),

                DocTreeItemType.SpecSnapshot when specSnapshots.TryGetValue(item.ReferenceId, out var spec) =>
                    BuildSpecSnapshotNode(item, spec, latestVersions),

                _ => null
            };

            if (node != null)
            {
                nodes.Add(node);
            }
        }

        return nodes;
    }

    /// <summary>
    /// Marks the snapshot outdated when the source spec's latest published version differs from the
    /// version the snapshot was taken from. For example, source version 12 against latest 15 gives
    /// isOutdated true with the latest version number, while 15 against 15 gives false and null.
    /// </summary>
    private static DocTreeNodeDto BuildSpecSnapshotNode(
        DocTreeItem item,
        SpecProjection spec,
        IReadOnlyDictionary<long, LatestPublishedVersionInfo> latestVersions)
    {
        var isOutdated = false;
        string? latestVersionNumber = null;
        var sourceSpecPublicId = Guid.Empty;
        // Without an entry for the source spec, the node reports not outdated and Guid.Empty as
        // the source spec public id.
        if (latestVersions.TryGetValue(spec.SourceSpecId, out var info))
        {
            isOutdated = info.VersionId != spec.SourceVersionId;
            latestVersionNumber = isOutdated ? info.VersionNumber : null;
            sourceSpecPublicId = info.SpecPublicId;
        }

        // A stored EndpointCount of zero or less makes the node count operations in the stored
        // OpenAPI JSON instead.
        return new DocTreeNodeDto(
            item.PublicId, "specSnapshot", item.SortOrder,
            Page: null,
            Folder: null,
            SpecSnapshot: new DocTreeSpecSnapshotDto(
                spec.PublicId,
                spec.SpecName,
                spec.SourceVersionNumber,
                spec.EndpointCount > 0 ? spec.EndpointCount : CountEndpoints(spec.OpenApiSnapshot),
                spec.PlaygroundEnabled,
                spec.AutoSyncEnabled,
                spec.OpenApiSnapshot,
                sourceSpecPublicId,
                isOutdated,
                latestVersionNumber,
                spec.EndpointAnnotations,
                spec.EndpointSortOrders,
                spec.TagSortOrders,
                spec.FolderDescriptions));
    }

    /// <summary>
    /// Only these keys under a path count as operations, compared case-insensitively, so other
    /// path-level keys such as "parameters" or "summary" are ignored.
    /// </summary>
    private static readonly HashSet<string> HttpMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "get", "post", "put", "delete", "patch", "head", "options", "trace"
    };

    /// <summary>
    /// Counts operations as method keys across all entries of the top-level "paths" object. For
    /// example, "/a" with get and post plus "/b" with get gives 3. Blank input or a missing "paths"
    /// gives 0.
    /// </summary>
    private static int CountEndpoints(string openApiJson)
    {
        if (string.IsNullOrWhiteSpace(openApiJson))
        {
            return 0;
        }

        try
        {
            using var doc = JsonDocument.Parse(openApiJson);
            if (!doc.RootElement.TryGetProperty("paths", out var paths))
            {
                return 0;
            }

            var count = 0;
            // EnumerateObject throws if "paths" or a path entry is not a JSON object, and the
            // catch below turns that into 0.
            foreach (var path in paths.EnumerateObject())
            {
                foreach (var method in path.Value.EnumerateObject())
                {
                    if (HttpMethods.Contains(method.Name))
                    {
                        count++;
                    }
                }
            }

            return count;
        }
        catch
        {
            // Malformed JSON and non-object values both end here, so the node shows zero endpoints
            // instead of failing the whole tree request.
            return 0;
        }
    }

    /// <summary>
    /// The projections read only the columns the DTOs need, and each Id is the dictionary key
    /// matched against a tree item's ReferenceId.
    /// </summary>
    private record PageProjection(long Id, Guid PublicId, string Title, string Slug, DocPageType PageType, string Icon);
    private record FolderProjection(long Id, Guid PublicId, string Name, string Slug, string Icon, bool IsSection, byte[] RowVersion);
    private record SpecProjection(
        long Id,
        Guid PublicId,
        string SpecName,
        string SourceVersionNumber,
        string OpenApiSnapshot,
        bool PlaygroundEnabled,
        bool AutoSyncEnabled,
        int EndpointCount,
        long SourceSpecId,
        long SourceVersionId,
        string? EndpointAnnotations,
        string? EndpointSortOrders,
        string? TagSortOrders,
        string? FolderDescriptions);
}
