/*
 * Clones one documentation version into a new version that takes the next version number, copying
 * its folders, pages, API spec snapshots, tree items and snippets. The handler first resolves the
 * project, the documentation and the source version. It then collects the internal ids of the
 * specs whose snapshot should be replaced with the current published one. The copy runs as one
 * transaction inside the database execution strategy. Folders, pages and snapshots are copied
 * first, and each copy returns a map from source id to new id. The tree items come after them
 * because they are rebuilt through those maps, and snippets are copied last.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.CloneDocVersion;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Enums;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class CloneDocVersionCommandHandler
    : ICommandHandler<CloneDocVersionCommand, CloneDocVersionResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignSpecMetadata _apiDesignModule;

    public CloneDocVersionCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignSpecMetadata apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<CloneDocVersionResult> Handle(
        CloneDocVersionCommand request,
        CancellationToken cancellationToken)
    {
        // Turns the public project id into the internal id that scopes the documentation lookup
        // and the spec list below.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, cancellationToken);

        // Only the Id is projected. A documentation that belongs to another project or is
        // soft-deleted is treated the same as a missing one.
        var documentation = await _dbContext.Documentations.AsNoTracking()
            .Where(d => d.PublicId == request.DocumentationPublicId
                     && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // The source version must belong to the documentation found above and must not be deleted.
        // Its Visibility is read so that the new version can inherit it.
        var sourceVersion = await _dbContext.DocVersions.AsNoTracking()
            .Where(v => v.PublicId == request.SourceVersionPublicId
                     && v.DocumentationId == documentation.Id && !v.IsDeleted)
            .Select(v => new { v.Id, v.Visibility })
            .FirstOrDefaultAsync(cancellationToken);

        if (sourceVersion is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // The cast to int? makes MaxAsync return null on an empty set instead of throwing, and ??
        // 0 then gives 1 as the first number. Soft-deleted versions are not counted, so live
        // versions 1, 2 and 5 yield 6.
        var maxVersionNumber = await _dbContext.DocVersions
            .AsNoTracking()
            .Where(v => v.DocumentationId == documentation.Id && !v.IsDeleted)
            .MaxAsync(v => (int?)v.VersionNumber, cancellationToken) ?? 0;
        var nextVersionNumber = maxVersionNumber + 1;

        // Resolve which specs get their current published snapshot; every other
        // spec keeps the snapshot of the source version.
        var specIdsToRefresh = new HashSet<long>();
        // A null or empty list leaves the set empty, so every snapshot keeps the source version's
        // content. Requested ids are matched against each spec's public Id, but the set stores the
        // internal SpecId because it is later compared with ApiSpecSnapshot.SourceSpecId.
        // Requested ids that match no project spec are ignored.
        if (request.SpecPublicIdsToUpdate is { Count: > 0 })
        {
            var currentSpecs = await _apiDesignModule.GetProjectSpecsAsync(projectId, cancellationToken);
            var selectedSpecPublicIds = request.SpecPublicIdsToUpdate.ToHashSet();
            foreach (var spec in currentSpecs)
            {
                if (selectedSpecPublicIds.Contains(spec.Id))
                {
                    specIdsToRefresh.Add(spec.SpecId);
                }
            }
        }

        var newVersion = DocVersion.Create(
            documentation.Id,
            nextVersionNumber,
            sourceVersion.Id);

        // The new version copies only the source's visibility here. Its content is copied after it
        // has been saved.
        newVersion.SetVisibility(sourceVersion.Visibility);
        newVersion.SetCreated(request.CreatedByUserId);

        // The transaction opened by this code is wrapped in the strategy's ExecuteAsync, which is
        // where EF Core needs such a transaction when the strategy can retry. The whole delegate
        // is the unit that would be re-run.
        var strategy = _dbContext.Database.CreateExecutionStrategy();

        await strategy.ExecuteAsync(async () =>
        {
            await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            _dbContext.DocVersions.Add(newVersion);
            // Saving the version first gives newVersion.Id its stored key, which every copied row
            // below uses as its DocVersionId.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Folders, pages and snapshots must be copied before the tree items, because
            // DeepCopyTreeItemsAsync translates its references through the three id maps they
            // return.
            var folderIdMap = await DeepCopyFoldersAsync(sourceVersion.Id, newVersion.Id, request.CreatedByUserId, cancellationToken);
            var pageIdMap = await DeepCopyPagesAsync(sourceVersion.Id, newVersion.Id, request.CreatedByUserId, cancellationToken);
            var snapshotIdMap = await DeepCopySpecSnapshotsAsync(
                sourceVersion.Id, newVersion.Id, specIdsToRefresh, request.CreatedByUserId, cancellationToken);
            await DeepCopyTreeItemsAsync(sourceVersion.Id, newVersion.Id, folderIdMap, pageIdMap, snapshotIdMap, request.CreatedByUserId, cancellationToken);
            await DeepCopySnippetsAsync(sourceVersion.Id, newVersion.Id, request.CreatedByUserId, cancellationToken);

            // If any copy step throws, the transaction is disposed without a commit. The new
            // version row and every copied row are then rolled back together.
            await transaction.CommitAsync(cancellationToken);
        });

        // The caller receives the public id and the number assigned above, not the internal key.
        return new CloneDocVersionResult(newVersion.PublicId, newVersion.VersionNumber);
    }

    /// <summary>
    /// Returns a map from each source folder id to its copy's id, or an empty map when the version
    /// has no live folders. Deleted folders are neither copied nor mapped.
    /// </summary>
    private async Task<Dictionary<long, long>> DeepCopyFoldersAsync(long sourceVersionId, long newVersionId, long userId, CancellationToken ct)
    {
        var sourceFolders = await _dbContext.DocFolders.AsNoTracking()
            .Where(f => f.DocVersionId == sourceVersionId && !f.IsDeleted)
            .ToListAsync(ct);

        if (sourceFolders.Count == 0)
            return new Dictionary<long, long>();

        // The folder is created without a slug, and the slug is set through the change tracker
        // below. The Select keeps source order, so index i in newFolders pairs with index i in
        // sourceFolders.
        var newFolders = sourceFolders.Select(f =>
        {
            var folder = DocFolder.Create(newVersionId, f.Name, f.Icon, f.Description, f.IsSection, slug: null);
            folder.SetCreated(userId);
            return folder;
        }).ToList();

        _dbContext.DocFolders.AddRange(newFolders);

        // Pin each folder's slug to its source's value.
        for (var i = 0; i < sourceFolders.Count; i++)
        {
            _dbContext.Entry(newFolders[i]).Property(f => f.Slug).CurrentValue = sourceFolders[i].Slug;
        }
        // After this save the new folders carry their keys, so the map can be filled. For example,
        // source folder 10 might map to new folder 42.
        await _dbContext.SaveChangesAsync(ct);

        var map = new Dictionary<long, long>();
        for (var i = 0; i < sourceFolders.Count; i++)
            map[sourceFolders[i].Id] = newFolders[i].Id;

        return map;
    }

    /// <summary>
    /// Copies pages in the same way as folders and returns a source-to-new page id map, empty when
    /// the version has no live pages.
    /// </summary>
    private async Task<Dictionary<long, long>> DeepCopyPagesAsync(long sourceVersionId, long newVersionId, long userId, CancellationToken ct)
    {
        var sourcePages = await _dbContext.DocPages.AsNoTracking()
            .Where(p => p.DocVersionId == sourceVersionId && !p.IsDeleted)
            .ToListAsync(ct);

        if (sourcePages.Count == 0)
            return new Dictionary<long, long>();

        var newPages = sourcePages.Select(p =>
        {
            var page = DocPage.Create(newVersionId, p.Title, p.Content, p.PageType, slug: null);
            // StructuredContent is applied only when the source has some. The icon is always
            // copied, even when it is null.
            if (p.StructuredContent is not null)
                page.UpdateStructuredContent(p.StructuredContent);
            page.UpdateIcon(p.Icon);
            page.SetCreated(userId);
            return page;
        }).ToList();

        _dbContext.DocPages.AddRange(newPages);

        // Pin each page's slug to its source's value.
        for (var i = 0; i < sourcePages.Count; i++)
        {
            _dbContext.Entry(newPages[i]).Property(p => p.Slug).CurrentValue = sourcePages[i].Slug;
        }
        await _dbContext.SaveChangesAsync(ct);

        var map = new Dictionary<long, long>();
        for (var i = 0; i < sourcePages.Count; i++)
            map[sourcePages[i].Id] = newPages[i].Id;

        return map;
    }

    /// <summary>
    /// Copies each live snapshot of the source version. A snapshot whose SourceSpecId is in
    /// specIdsToRefresh takes the spec's current published version, name and OpenAPI document.
    /// Otherwise it keeps the values it had. Returns a source-to-new snapshot id map.
    /// </summary>
    private async Task<Dictionary<long, long>> DeepCopySpecSnapshotsAsync(
        long sourceVersionId,
        long newVersionId,
        IReadOnlySet<long> specIdsToRefresh,
        long userId,
        CancellationToken ct)
    {
        var sourceSnapshots = await _dbContext.ApiSpecSnapshots.AsNoTracking()
            .Where(s => s.DocVersionId == sourceVersionId && !s.IsDeleted)
            .ToListAsync(ct);

        if (sourceSnapshots.Count == 0)
            return new Dictionary<long, long>();

        var newSnapshots = new List<ApiSpecSnapshot>();

        foreach (var source in sourceSnapshots)
        {
            var sourceVersionIdRef = source.SourceVersionId;
            var versionNumber = source.SourceVersionNumber;
            var specName = source.SpecName;
            var openApiSnapshot = source.OpenApiSnapshot;

            if (specIdsToRefresh.Contains(source.SourceSpecId))
            {
                // The published snapshot is fetched once per refreshed source snapshot, one at a
                // time. When it returns null, the source snapshot's values from the four locals
                // above are kept unchanged.
                var current = await _apiDesignModule.GetPublishedSpecSnapshotAsync(source.SourceSpecId, ct);
                if (current is not null)
                {
                    sourceVersionIdRef = current.VersionId;
                    versionNumber = current.VersionNumber;
                    specName = current.SpecName;
                    openApiSnapshot = current.OpenApiSnapshot;
                }
            }

            // SourceSpecId and PlaygroundEnabled always come from the source snapshot, whether or
            // not the content was refreshed.
            var snapshot = ApiSpecSnapshot.Create(
                newVersionId,
                source.SourceSpecId,
                sourceVersionIdRef,
                versionNumber,
                specName,
                openApiSnapshot,
                source.PlaygroundEnabled);
            // Keep the source snapshot's auto-sync setting.
            snapshot.SetAutoSyncEnabled(source.AutoSyncEnabled);
            snapshot.SetCreated(userId);
            newSnapshots.Add(snapshot);
        }

        _dbContext.ApiSpecSnapshots.AddRange(newSnapshots);

        // Copy the endpoint annotations, endpoint and tag sort orders and
        // folder descriptions from each source snapshot.
        for (var i = 0; i < sourceSnapshots.Count; i++)
        {
            // These settings come from the source snapshot even when its OpenAPI content was
            // replaced with the published one.
            var entry = _dbContext.Entry(newSnapshots[i]);
            entry.Property(s => s.EndpointAnnotations).CurrentValue = sourceSnapshots[i].EndpointAnnotations;
            entry.Property(s => s.EndpointSortOrders).CurrentValue = sourceSnapshots[i].EndpointSortOrders;
            entry.Property(s => s.TagSortOrders).CurrentValue = sourceSnapshots[i].TagSortOrders;
            entry.Property(s => s.FolderDescriptions).CurrentValue = sourceSnapshots[i].FolderDescriptions;
        }
        await _dbContext.SaveChangesAsync(ct);

        var map = new Dictionary<long, long>();
        for (var i = 0; i < sourceSnapshots.Count; i++)
            map[sourceSnapshots[i].Id] = newSnapshots[i].Id;

        return map;
    }

    /// <summary>
    /// Rebuilds the version's navigation tree, pointing every item and its parent folder at the
    /// copies made earlier. Items are inserted in SortOrder order, and their SortOrder values are
    /// kept as they are.
    /// </summary>
    private async Task DeepCopyTreeItemsAsync(
        long sourceVersionId,
        long newVersionId,
        Dictionary<long, long> folderIdMap,
        Dictionary<long, long> pageIdMap,
        Dictionary<long, long> snapshotIdMap,
        long userId,
        CancellationToken ct)
    {
        var sourceTreeItems = await _dbContext.DocTreeItems.AsNoTracking()
            .Where(t => t.DocVersionId == sourceVersionId && !t.IsDeleted)
            .OrderBy(t => t.SortOrder)
            .ToListAsync(ct);

        if (sourceTreeItems.Count == 0)
            return;

        var newTreeItems = sourceTreeItems.Select(source =>
        {
            // Root items keep a null parent. Any other parent is translated through folderIdMap.
            var newParentFolderId = source.ParentFolderId.HasValue
                ? folderIdMap[source.ParentFolderId.Value]
                : (long?)null;

            // A reference or parent whose target was not copied, such as a deleted folder, makes
            // the dictionary indexer throw KeyNotFoundException. An unknown item type throws
            // InvalidOperationException. Either exception aborts the clone's transaction.
            DocTreeItem item = source.Type switch
            {
                DocTreeItemType.Page => DocTreeItem.CreateForPage(
                    newVersionId,
                    pageIdMap[source.ReferenceId],
                    newParentFolderId,
                    source.SortOrder),
                DocTreeItemType.Folder => DocTreeItem.CreateForFolder(
                    newVersionId,
                    folderIdMap[source.ReferenceId],
                    newParentFolderId,
                    source.SortOrder),
                DocTreeItemType.SpecSnapshot => DocTreeItem.CreateForSpecSnapshot(
                    newVersionId,
                    snapshotIdMap[source.ReferenceId],
                    newParentFolderId,
                    source.SortOrder),
                _ => throw new InvalidOperationException($"Unknown DocTreeItemType: {source.Type}")
            };

            item.SetCreated(userId);
            return item;
        }).ToList();

        _dbContext.DocTreeItems.AddRange(newTreeItems);
        await _dbContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Snippets are copied last and return no map because no copied row here refers to them. As
    /// with folders and pages, the list index pairs each copy with its source.
    /// </summary>
    private async Task DeepCopySnippetsAsync(long sourceVersionId, long newVersionId, long userId, CancellationToken ct)
    {
        var sourceSnippets = await _dbContext.DocSnippets.AsNoTracking()
            .Where(s => s.DocVersionId == sourceVersionId && !s.IsDeleted)
            .ToListAsync(ct);

        if (sourceSnippets.Count == 0)
            return;

        var newSnippets = sourceSnippets.Select(s =>
        {
            var snippet = DocSnippet.Create(newVersionId, s.Name, s.Content, s.Description);
            snippet.SetCreated(userId);
            return snippet;
        }).ToList();

        _dbContext.DocSnippets.AddRange(newSnippets);

        // Pin each snippet's slug to its source's value.
        for (var i = 0; i < sourceSnippets.Count; i++)
        {
            _dbContext.Entry(newSnippets[i]).Property(s => s.Slug).CurrentValue = sourceSnippets[i].Slug;
        }
        await _dbContext.SaveChangesAsync(ct);
    }
}
