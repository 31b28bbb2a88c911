/*
 * Executes one phase of a seed. It follows the same lookup path as the dry run: it resolves the
 * project, reads the seed untracked within it, fetches environment variables with secrets only
 * when an environment id is supplied, loads all fixtures and picks the pre-run or post-run
 * sequence. The execution service then receives these together with a fresh shared-variable store
 * and a context naming the caller and target. Its result is returned directly.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.DryRunSeed;
using Qualetro.Modules.Testing.Application.Commands.RunSeed;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Seeds;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;

public class RunSeedCommandHandler : ICommandHandler<RunSeedCommand, SeedExecutionResultDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IMediator _mediator;
    private readonly ISeedExecutionService _executionService;
    private readonly IFixtureResolverService _fixtureResolverService;

    public RunSeedCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDb,
        IMediator mediator,
        ISeedExecutionService executionService,
        IFixtureResolverService fixtureResolverService)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
        _mediator = mediator;
        _executionService = executionService;
        _fixtureResolverService = fixtureResolverService;
    }

    public async Task<SeedExecutionResultDto> Handle(RunSeedCommand request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // The seed is read untracked and this handler never calls SaveChanges, so it writes
        // nothing to the seed row itself.
        var seed = await _dbContext.Seeds.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == request.SeedPublicId
                && s.ProjectId == projectId
                && !s.IsDeleted, cancellationToken);

        if (seed is null)
            throw new NotFoundException("Seed not found.", "SEED_NOT_FOUND");

        // An absent environment yields an empty list. With an environment, the mediator query
        // requests secret values and the injected base URL.
        IReadOnlyList<EnvironmentVariableDto> envVariables = Array.Empty<EnvironmentVariableDto>();
        if (request.EnvironmentPublicId.HasValue)
        {
            envVariables = await _mediator.Send(
                new GetEnvironmentVariablesQuery(
                    request.ProjectPublicId,
                    request.EnvironmentPublicId.Value,
                    request.UserId,
                    IncludeSecrets: true,
                    InjectBaseUrl: true),
                cancellationToken);
        }

        var fixtures = await _fixtureResolverService.LoadFixturesAsync(projectId, FixtureScope.All, cancellationToken);

        // Any phase other than Pre runs the post-run sequence.
        var stepsJson = request.Phase == SeedRunPhase.Pre
            ? seed.PreRunSequenceJson
            : seed.PostRunSequenceJson;

        // The dictionary is created per call, so no values carry over from an earlier run. Keys
        // ignore case, so "Token" and "token" name the same entry.
        var sharedVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The context carries the organization, user, project and optional environment ids
        // alongside the steps and variables.
        return await _executionService.ExecuteAsync(
            seed, stepsJson, envVariables, sharedVariables, fixtures, cancellationToken,
            new SeedExecutionContext(request.OrganizationId, request.UserId, request.ProjectPublicId, request.EnvironmentPublicId));
    }
}
