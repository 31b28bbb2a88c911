/*
 * Copies the published OpenAPI snapshot of a project's API specification into a documentation
 * version and places it in that version's navigation tree. The command handler first resolves the
 * project and a version that may be changed, then reads the spec and its published snapshot
 * through the API design contracts, and builds the snapshot entity entirely in memory. It then
 * saves the snapshot and its tree item in one database transaction, so a missing parent folder
 * rolls back the snapshot row too. The result returns the new snapshot's public id and the spec
 * name.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Documentation.Application.Commands.AddApiSpecSnapshot;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class AddApiSpecSnapshotCommandHandler : ICommandHandler<AddApiSpecSnapshotCommand, AddApiSpecSnapshotResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignLookup _apiDesignLookup;
    private readonly IApiDesignSpecMetadata _apiDesignMetadata;

    public AddApiSpecSnapshotCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignLookup apiDesignLookup,
        IApiDesignSpecMetadata apiDesignMetadata)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignLookup = apiDesignLookup;
        _apiDesignMetadata = apiDesignMetadata;
    }

    /// <summary>
    /// The spec id lookup is filtered by the resolved project id, so a spec from another project is
    /// reported as not found rather than being copied.
    /// </summary>
    public async Task<AddApiSpecSnapshotResult> Handle(AddApiSpecSnapshotCommand request, CancellationToken cancellationToken)
    {
        var (projectId, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext,
            _projectsDbContext,
            request.ProjectPublicId,
            request.DocumentationPublicId,
            request.VersionPublicId,
            cancellationToken);

        var specId = await _apiDesignLookup.GetSpecIdInProjectAsync(request.SourceSpecPublicId, projectId, cancellationToken);
        if (!specId.HasValue)
            throw new NotFoundException("API specification not found in this project.", "SPEC_NOT_FOUND");

        // A spec that exists but has no published version yields a conflict rather than not found,
        // so callers can tell the two cases apart by error code.
        var publishedSpec = await _apiDesignMetadata.GetPublishedSpecSnapshotAsync(specId.Value, cancellationToken);
        if (publishedSpec is null)
            throw new ConflictException("No published version available for this API specification.", "NO_PUBLISHED_VERSION");

        var snapshot = ApiSpecSnapshot.Create(
            version.Id,
            publishedSpec.SpecId,
            publishedSpec.VersionId,
            publishedSpec.VersionNumber,
            publishedSpec.SpecName,
            publishedSpec.OpenApiSnapshot,
            request.PlaygroundEnabled);
        snapshot.SetCreated(request.CreatedByUserId);

        // Endpoint order is keyed by method and path, so the stored sort keys follow the API
        // designer's display order; the property pattern below skips the call both when the list
        // is null and when it is empty.
        var endpointOrder = await _apiDesignMetadata.GetEndpointDisplayOrderAsync(publishedSpec.VersionId, cancellationToken);
        if (endpointOrder is { Count: > 0 })
        {
            snapshot.SetEndpointSortOrders(
                endpointOrder.Select(e => EndpointSortKeys.ForEndpoint(e.Method, e.Path)).ToList());
        }

        // The execution strategy re-runs the whole delegate on a transient failure, which is why
        // the transaction is opened inside it rather than around it.
        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            _dbContext.ApiSpecSnapshots.Add(snapshot);
            // The snapshot is saved before the tree item is built because the tree item reads
            // snapshot.Id.
            await _dbContext.SaveChangesAsync(cancellationToken);

            long? parentFolderId = null;
            // Without a parent folder id, parentFolderId stays null and the item goes to the
            // version's root level. A folder id must match a live folder in this same version, or
            // the exception leaves the transaction uncommitted and disposing it rolls back the
            // saved snapshot.
            if (request.ParentFolderPublicId.HasValue)
            {
                var parent = await _dbContext.DocFolders
                    .Where(f => f.PublicId == request.ParentFolderPublicId.Value &&
                                f.DocVersionId == version.Id &&
                                !f.IsDeleted)
                    .Select(f => new { f.Id })
                    .FirstOrDefaultAsync(cancellationToken);

                if (parent is null)
                    throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");

                parentFolderId = parent.Id;
            }

            // Sort orders are counted only among live siblings under the same parent, and a parent
            // of null means root items. With no siblings the max is null, so the new item gets -1
            // + 1 = 0. With siblings at 0, 1 and 2 it gets 3, placing it last.
            var maxSort = await _dbContext.DocTreeItems
                .Where(t => t.DocVersionId == version.Id &&
                            t.ParentFolderId == parentFolderId &&
                            !t.IsDeleted)
                .MaxAsync(t => (int?)t.SortOrder, cancellationToken) ?? -1;

            var treeItem = DocTreeItem.CreateForSpecSnapshot(
                version.Id,
                snapshot.Id,
                parentFolderId,
                maxSort + 1);
            treeItem.SetCreated(request.CreatedByUserId);
            _dbContext.DocTreeItems.Add(treeItem);
            await _dbContext.SaveChangesAsync(cancellationToken);

            await tx.CommitAsync(cancellationToken);
        });
        return new AddApiSpecSnapshotResult(snapshot.PublicId, publishedSpec.SpecName);
    }
}
