/*
 * Removes one API spec snapshot from a documentation version. It soft-deletes the snapshot and the
 * tree item that points at it, and both changes are written in one save. The version comes from
 * the shared mutation resolver. The snapshot must belong to that version and must not already be
 * deleted.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.RemoveApiSpecSnapshot;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Handles <see cref="RemoveApiSpecSnapshotCommand"/> — soft-deletes the smart snapshot
/// and its corresponding tree item.
/// </summary>
public class RemoveApiSpecSnapshotCommandHandler : ICommandHandler<RemoveApiSpecSnapshotCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly Projects.Infrastructure.Data.ProjectsDbContext _projectsDbContext;

    public RemoveApiSpecSnapshotCommandHandler(DocumentationDbContext dbContext, Projects.Infrastructure.Data.ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(RemoveApiSpecSnapshotCommand request, CancellationToken cancellationToken)
    {
        // Only the version from the resolver's tuple is used; the documentation element is
        // discarded.
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        // Scoping by DocVersionId means a snapshot id from another version is reported as not
        // found.
        var snapshot = await _dbContext.ApiSpecSnapshots
            .FirstOrDefaultAsync(s => s.PublicId == request.SnapshotPublicId && s.DocVersionId == version.Id && !s.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Spec snapshot not found.", "SPEC_SNAPSHOT_NOT_FOUND");

        // Soft-delete snapshot
        snapshot.Delete(request.DeletedByUserId);

        // Soft-delete the smart tree item
        var treeItem = await _dbContext.DocTreeItems
            .FirstOrDefaultAsync(t => t.DocVersionId == version.Id
                && t.Type == Domain.Enums.DocTreeItemType.SpecSnapshot
                && t.ReferenceId == snapshot.Id
                && !t.IsDeleted, cancellationToken);

        // A missing tree item is tolerated, and the snapshot is still deleted. The lookup matches
        // the snapshot's internal Id and the SpecSnapshot type, so tree items of other types that
        // share the same ReferenceId are left alone.
        treeItem?.Delete(request.DeletedByUserId);

        // This one call writes both soft-deletes, so neither is stored on its own if saving fails.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
