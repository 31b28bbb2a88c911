/*
 * Turns a snapshot's auto-sync flag on or off after walking the chain from project to
 * documentation to version to snapshot. Each lookup is filtered by its parent's id and by the
 * IsDeleted flag. A public id from another project, or a deleted record, therefore ends in a
 * NotFoundException with its own error code instead of an update. The change is stamped with the
 * acting user and saved in a single SaveChangesAsync call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.SetSnapshotAutoSync;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class SetSnapshotAutoSyncCommandHandler : ICommandHandler<SetSnapshotAutoSyncCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public SetSnapshotAutoSyncCommandHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(SetSnapshotAutoSyncCommand request, CancellationToken cancellationToken)
    {
        // The project's public id is mapped to the internal key that the documentation query is
        // filtered by.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (documentation == null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        var version = await _dbContext.DocVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId && v.DocumentationId == documentation.Id && !v.IsDeleted, cancellationToken);
        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // The snapshot must belong to the resolved version, so a snapshot id taken from a
        // different version is reported as not found.
        var snapshot = await _dbContext.ApiSpecSnapshots
            .FirstOrDefaultAsync(s => s.PublicId == request.SnapshotPublicId && s.DocVersionId == version.Id && !s.IsDeleted, cancellationToken);
        if (snapshot == null)
        {
            throw new NotFoundException("Spec snapshot not found.", "SPEC_SNAPSHOT_NOT_FOUND");
        }

        // The entity is changed in place here and persisted by the SaveChangesAsync call that
        // follows.
        snapshot.SetAutoSyncEnabled(request.AutoSyncEnabled);
        snapshot.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
