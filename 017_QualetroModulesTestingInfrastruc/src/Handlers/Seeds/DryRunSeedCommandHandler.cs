/*
 * Previews one phase of a seed without running it. The seed is read untracked inside the resolved
 * project, and environment variables are fetched through the mediator only when an environment is
 * given. All project fixtures are loaded, and the chosen sequence JSON goes to the dry-run
 * service, whose result is returned unchanged. The handler makes no SaveChanges call, so nothing
 * is written back.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.DryRunSeed;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Seeds;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;

public class DryRunSeedCommandHandler : ICommandHandler<DryRunSeedCommand, SeedDryRunResultDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IMediator _mediator;
    private readonly ISeedDryRunService _dryRunService;
    private readonly IFixtureResolverService _fixtureResolverService;

    public DryRunSeedCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDb,
        IMediator mediator,
        ISeedDryRunService dryRunService,
        IFixtureResolverService fixtureResolverService)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
        _mediator = mediator;
        _dryRunService = dryRunService;
        _fixtureResolverService = fixtureResolverService;
    }

    public async Task<SeedDryRunResultDto> Handle(DryRunSeedCommand request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // AsNoTracking fits because the seed is only read here. A deleted seed and a seed from
        // another project both end in SEED_NOT_FOUND.
        var seed = await _dbContext.Seeds.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == request.SeedPublicId
                && s.ProjectId == projectId
                && !s.IsDeleted, cancellationToken);

        if (seed is null)
            throw new NotFoundException("Seed not found.", "SEED_NOT_FOUND");

        // Without an environment id the preview gets an empty list rather than null. With one, the
        // query asks for secret values and for the base URL to be injected.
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

        // Any phase other than Pre selects the post-run sequence.
        var stepsJson = request.Phase == SeedRunPhase.Pre
            ? seed.PreRunSequenceJson
            : seed.PostRunSequenceJson;

        return _dryRunService.DryRun(seed, stepsJson, envVariables, fixtures);
    }
}
