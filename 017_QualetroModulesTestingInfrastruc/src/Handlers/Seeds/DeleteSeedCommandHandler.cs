/*
 * Retires a seed from a project: it finds the seed by public id within the resolved project,
 * detaches it from every non-deleted test suite and snapshot that points at it, then calls Delete
 * on the seed. All lookups use the tracked context, so the edits to suites, snapshots and the seed
 * are written together by the single SaveChangesAsync at the end.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.DeleteSeed;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;

public class DeleteSeedCommandHandler : ICommandHandler<DeleteSeedCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;

    public DeleteSeedCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDb)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
    }

    public async Task Handle(DeleteSeedCommand request, CancellationToken cancellationToken)
    {
        // The seed query below filters on this id, so a seed that belongs to another project is
        // reported as not found and is never changed.
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        var seed = await _dbContext.Seeds
            .FirstOrDefaultAsync(s => s.PublicId == request.SeedPublicId
                && s.ProjectId == projectId
                && !s.IsDeleted, cancellationToken);

        if (seed is null)
            throw new NotFoundException("Seed not found.", "SEED_NOT_FOUND");

        // Clear references from any test suites that point at this seed.
        var referencingSuites = await _dbContext.TestSuites
            .Where(s => (s.PreRunSeedId == seed.Id || s.PostRunSeedId == seed.Id) && !s.IsDeleted)
            .ToListAsync(cancellationToken);

        // A suite can reference the seed in its pre-run slot, its post-run slot or both, and each
        // slot is checked on its own so that a slot holding a different seed is left as it was.
        foreach (var suite in referencingSuites)
        {
            if (suite.PreRunSeedId == seed.Id) suite.SetPreRunSeed(null);
            if (suite.PostRunSeedId == seed.Id) suite.SetPostRunSeed(null);
            suite.SetModified(request.ModifierUserId);
        }

        // Clear snapshot links referencing this seed — a seed can be
        // attached to any number of snapshots.
        var attachedSnapshots = await _dbContext.Snapshots
            .Where(s => s.BaseSeedId == seed.Id && !s.IsDeleted)
            .ToListAsync(cancellationToken);
        foreach (var snapshot in attachedSnapshots)
        {
            snapshot.ClearBaseSeed();
            snapshot.SetModified(request.ModifierUserId);
        }

        // Links are cleared before the seed itself changes, but nothing reaches the database until
        // the one SaveChangesAsync call, so the suite, snapshot and seed edits are persisted
        // together.
        seed.Delete(request.ModifierUserId);
        seed.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
