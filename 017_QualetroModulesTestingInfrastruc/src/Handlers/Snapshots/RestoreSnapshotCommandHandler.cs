/*
 * Restores a stored logical snapshot into the environment it was recorded against. The handler
 * loads the snapshot as a tracked entity, rejects non-logical types and maps the snapshot's
 * internal environment id back to a public id. It then gathers environment variables, fixtures
 * and, when one is linked, the base seed before delegating to the snapshot restore service. When
 * that service reports success together with re-recorded state, the snapshot is updated and saved;
 * otherwise it stays untouched and the service's result DTO is returned. Concurrency exceptions
 * from either the restore or the save become conflict errors.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.RestoreSnapshot;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Seeds;
using Qualetro.Modules.Testing.Infrastructure.Services.Snapshots;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Snapshots;

public class RestoreSnapshotCommandHandler
    : ICommandHandler<RestoreSnapshotCommand, SnapshotRestoreResultDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IMediator _mediator;
    private readonly ISnapshotRestoreService _restoreService;
    private readonly IFixtureResolverService _fixtureResolverService;

    public RestoreSnapshotCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDb,
        IMediator mediator,
        ISnapshotRestoreService restoreService,
        IFixtureResolverService fixtureResolverService)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
        _mediator = mediator;
        _restoreService = restoreService;
        _fixtureResolverService = fixtureResolverService;
    }

    public async Task<SnapshotRestoreResultDto> Handle(
        RestoreSnapshotCommand request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // Loaded without AsNoTracking because MarkRestored later changes this entity and
        // SaveChangesAsync has to persist that change.
        var snapshot = await _dbContext.Snapshots.FirstOrDefaultAsync(
            s => s.PublicId == request.SnapshotPublicId && s.ProjectId == projectId && !s.IsDeleted,
            cancellationToken);
        if (snapshot == null)
        {
            throw new NotFoundException("Snapshot not found.", "SNAPSHOT_NOT_FOUND");
        }

        // Runs before environment variables and fixtures are fetched, so an unsupported type fails
        // without doing that work.
        SnapshotHandlerHelpers.EnsureLogicalType(snapshot.Type);

        // Resolve the snapshot's environment public id back from its internal ID —
        // the snapshot is bound to one environment and that's the one to restore against.
        var environmentPublicId = await SnapshotHandlerHelpers.GetEnvironmentPublicIdAsync(
            _projectsDb, snapshot.EnvironmentId, cancellationToken);

        var envVariables = await _mediator.Send(
            new GetEnvironmentVariablesQuery(
                request.ProjectPublicId,
                environmentPublicId,
                request.UserId,
                IncludeSecrets: true,
                InjectBaseUrl: true),
            cancellationToken);

        var fixtureCache = await _fixtureResolverService.LoadFixturesAsync(
            projectId, FixtureScope.All, cancellationToken);

        // Stays null when the snapshot has no base seed or when that seed was soft-deleted; the
        // restore service receives null in both cases.
        Domain.Entities.Seed? baseSeed = null;
        if (snapshot.BaseSeedId.HasValue)
        {
            baseSeed = await _dbContext.Seeds.AsNoTracking().FirstOrDefaultAsync(
                s => s.Id == snapshot.BaseSeedId.Value && !s.IsDeleted, cancellationToken);
        }

        SnapshotRestoreOutcome outcome;
        try
        {
            outcome = await _restoreService.RestoreAsync(snapshot, envVariables, fixtureCache,
                baseSeed, cancellationToken,
                new SeedExecutionContext(
                    request.OrganizationId, request.UserId, request.ProjectPublicId, environmentPublicId));
        }
        catch (DbUpdateConcurrencyException)
        {
            // Two restore calls racing — surface a friendly conflict rather than a 500.
            throw new ConflictException(
                "Snapshot restore is already in progress.", "SNAPSHOT_RESTORE_CONFLICT");
        }

        // Both conditions are required. A failed restore, or a successful one without re-recorded
        // state, skips the update and the save. The result DTO, including a failure, is then
        // returned as it is rather than thrown.
        if (outcome.ResultDto.Success && outcome.ReRecordedStateJson != null)
        {
            // The modifier stamp follows MarkRestored, so both changes go out in the same save.
            snapshot.MarkRestored(outcome.ReRecordedStateJson, outcome.ReRecordedWarningsJson);
            snapshot.SetModified(request.UserId);
            try
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateConcurrencyException)
            {
                throw new ConflictException(
                    "Snapshot was modified concurrently during restore.", "SNAPSHOT_RESTORE_CONFLICT");
            }
        }

        return outcome.ResultDto;
    }
}
