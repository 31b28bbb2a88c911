/*
 * Records a snapshot by running a seed's pre-run sequence against one environment and storing what
 * it produced. The handler validates the name, resolves the project and environment ids, and
 * applies the per-project count and name-uniqueness checks. It then loads the base seed, the
 * environment variables and the project's fixtures before calling the seed execution service. The
 * execution result and the parsed pre-run steps go to SnapshotResourceBuilder, whose resources and
 * warnings are serialized into a new Logical snapshot. The entity is added and saved only after a
 * successful run, so a failure before that point leaves no snapshot row.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.RecordSnapshot;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Seeds;
using Qualetro.Modules.Testing.Infrastructure.Services.Snapshots;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Snapshots;

public class RecordSnapshotCommandHandler
    : ICommandHandler<RecordSnapshotCommand, SnapshotDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IMediator _mediator;
    private readonly ISeedExecutionService _seedExecutionService;
    private readonly IFixtureResolverService _fixtureResolverService;

    public RecordSnapshotCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDb,
        IMediator mediator,
        ISeedExecutionService seedExecutionService,
        IFixtureResolverService fixtureResolverService)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
        _mediator = mediator;
        _seedExecutionService = seedExecutionService;
        _fixtureResolverService = fixtureResolverService;
    }

    public async Task<SnapshotDetailDto> Handle(
        RecordSnapshotCommand request, CancellationToken cancellationToken)
    {
        // Checked before any database call, so a blank or whitespace-only name fails fast with a
        // validation error instead of costing a lookup.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ValidationException("Snapshot name must not be empty.", "SNAPSHOT_NAME_REQUIRED");
        }

        var projectId = await Fixtures.FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // Scoped to the resolved project, so an environment public id that belongs to another
        // project is reported as not found.
        var environmentId = await SnapshotHandlerHelpers.ResolveEnvironmentIdAsync(
            _projectsDb, projectId, request.EnvironmentPublicId, cancellationToken);

        // Snapshot count limit (50) — enforced here (not at DB level) so relaxing it
        // later is just a constant change. Soft-deleted snapshots do not count.
        var existingCount = await _dbContext.Snapshots.CountAsync(
            s => s.ProjectId == projectId && !s.IsDeleted, cancellationToken);
        if (existingCount >= SnapshotHandlerHelpers.MaxSnapshotsPerProject)
        {
            throw new ConflictException(
                $"Project already has the maximum of {SnapshotHandlerHelpers.MaxSnapshotsPerProject} snapshots.",
                "SNAPSHOT_LIMIT_EXCEEDED");
        }

        // Only live snapshots take part, so the name of a soft-deleted snapshot can be recorded
        // again.
        var nameExists = await _dbContext.Snapshots.AnyAsync(
            s => s.ProjectId == projectId && s.Name == request.Name && !s.IsDeleted, cancellationToken);
        if (nameExists)
        {
            throw new ConflictException(
                "A snapshot with this name already exists in the project.",
                "SNAPSHOT_NAME_DUPLICATE");
        }

        // Track the base seed so the snapshot can be re-recorded on restore.
        var baseSeed = await _dbContext.Seeds.AsNoTracking().FirstOrDefaultAsync(
            s => s.PublicId == request.BaseSeedPublicId && s.ProjectId == projectId && !s.IsDeleted,
            cancellationToken);
        if (baseSeed == null)
        {
            throw new NotFoundException("Base seed not found.", "SEED_NOT_FOUND");
        }

        // Secrets and the base URL are included because these variables are handed straight to the
        // seed execution below.
        var envVariables = await _mediator.Send(
            new GetEnvironmentVariablesQuery(
                request.ProjectPublicId,
                request.EnvironmentPublicId,
                request.UserId,
                IncludeSecrets: true,
                InjectBaseUrl: true),
            cancellationToken);

        // Fixtures for every scope are loaded once here and passed to the execution as a cache.
        var fixtureCache = await _fixtureResolverService.LoadFixturesAsync(
            projectId, FixtureScope.All, cancellationToken);

        // Collect every captured resource into one shared dictionary.
        var capturedResources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Execute the seed's Pre-Run sequence — the snapshot is the full state it creates.
        var result = await _seedExecutionService.ExecuteAsync(
            baseSeed,
            baseSeed.PreRunSequenceJson,
            envVariables,
            capturedResources,
            fixtureCache,
            cancellationToken,
            new SeedExecutionContext(
                request.OrganizationId, request.UserId, request.ProjectPublicId, request.EnvironmentPublicId));

        // A failed run is surfaced as a validation error that carries the service's own message
        // when it has one, with a generic message as the fallback, and nothing is saved.
        if (!result.Success)
        {
            throw new ValidationException(
                result.Error ?? "Seed execution failed during snapshot recording.",
                "SNAPSHOT_RECORD_FAILED");
        }

        // The stored pre-run JSON is parsed again into domain steps, so the builder works from
        // both the steps and the run result.
        var build = SnapshotResourceBuilder.Build(
            Handlers.Seeds.SeedHandlerHelpers.ParseToDomain(baseSeed.PreRunSequenceJson), result);

        // Recording always produces a Logical snapshot, the only type that EnsureLogicalType lets
        // through on restore.
        var snapshot = Domain.Entities.Snapshot.Create(
            projectId,
            environmentId,
            request.Name,
            request.Description,
            Domain.ValueObjects.SnapshotType.Logical,
            baseSeed.Id,
            SnapshotHandlerHelpers.SerializeResources(build.Resources),
            SnapshotHandlerHelpers.SerializeWarnings(build.Warnings));
        snapshot.SetCreated(request.UserId);

        _dbContext.Snapshots.Add(snapshot);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The request's public ids are passed straight through, which avoids reverse lookups when
        // building the response.
        return SnapshotHandlerHelpers.ToDetailDto(snapshot, request.EnvironmentPublicId, request.BaseSeedPublicId);
    }
}
