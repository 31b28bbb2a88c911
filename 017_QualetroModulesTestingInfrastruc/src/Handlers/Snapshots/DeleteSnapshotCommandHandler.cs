/*
 * Marks a snapshot deleted within a project and detaches it from every non-deleted test suite that
 * uses it as its reset snapshot. The project id comes from the organization and project public id,
 * and the snapshot is looked up only inside that project. The suite references are cleared and the
 * snapshot is marked in tracked entities, so one SaveChangesAsync call writes them together.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.DeleteSnapshot;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Snapshots;

public class DeleteSnapshotCommandHandler : ICommandHandler<DeleteSnapshotCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;

    public DeleteSnapshotCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDb)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
    }

    public async Task Handle(DeleteSnapshotCommand request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(_projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // Scoping by projectId means a snapshot public id from another project is reported as not
        // found. An already-deleted snapshot is also not found, so a repeated delete throws
        // instead of succeeding quietly.
        var snapshot = await _dbContext.Snapshots
            .FirstOrDefaultAsync(s => s.PublicId == request.SnapshotPublicId && s.ProjectId == projectId && !s.IsDeleted, cancellationToken);

        if (snapshot is null)
            throw new NotFoundException("Snapshot not found.", "SNAPSHOT_NOT_FOUND");

        // Clear TestSuite.ResetSnapshotId references before marking the snapshot deleted
        var referencingSuites = await _dbContext.TestSuites
            .Where(s => s.ResetSnapshotId == snapshot.Id && !s.IsDeleted)
            .ToListAsync(cancellationToken);

        // Each suite is tracked by the context, so nulling its reference here is persisted by the
        // single save at the end.
        foreach (var suite in referencingSuites)
        {
            suite.SetResetSnapshot(null);
            suite.SetModified(request.UserId);
        }

        snapshot.Delete(request.UserId);
        snapshot.SetModified(request.UserId);

        // Suite changes and the snapshot mark are written in this one call, so no suite is saved
        // still pointing at the snapshot.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
