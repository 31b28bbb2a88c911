/*
 * Creates a seed for a project. It resolves the internal project id, then rejects the request when
 * the project already holds 50 live seeds or a live seed with the same name. Otherwise it
 * serializes the pre-run and post-run step lists to JSON, builds and stamps the entity, saves it
 * and returns its detail DTO. Both checks run before anything is added, so a rejected request
 * writes nothing.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.CreateSeed;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;

public class CreateSeedCommandHandler : ICommandHandler<CreateSeedCommand, SeedDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly Projects.Infrastructure.Data.ProjectsDbContext _projectsDb;

    public CreateSeedCommandHandler(
        TestingDbContext dbContext,
        Projects.Infrastructure.Data.ProjectsDbContext projectsDb)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
    }

    public async Task<SeedDetailDto> Handle(CreateSeedCommand request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // Soft-deleted seeds are excluded, so deleting one frees a slot. With 50 live seeds the
        // count is 50 and the request fails; with 49 it passes and the new seed becomes the 50th.
        var existingCount = await _dbContext.Seeds.CountAsync(
            s => s.ProjectId == projectId && !s.IsDeleted, cancellationToken);
        if (existingCount >= 50)
        {
            throw new ConflictException($"Project already has the maximum of {50} seeds.",
                "SEED_LIMIT_EXCEEDED");
        }

        // Only live seeds are compared, so the name of a soft-deleted seed may be reused.
        var nameExists = await _dbContext.Seeds.AnyAsync(
            s => s.ProjectId == projectId && s.Name == request.Name && !s.IsDeleted, cancellationToken);
        if (nameExists)
        {
            throw new ConflictException(
                "A seed with this name already exists in the project.",
                "SEED_NAME_DUPLICATE");
        }

        var preRunJson = SeedHandlerHelpers.SerializeSteps(request.PreRunSteps);
        var postRunJson = SeedHandlerHelpers.SerializeSteps(request.PostRunSteps);

        var seed = Domain.Entities.Seed.Create(
            projectId,
            request.Name,
            request.Description,
            preRunJson,
            postRunJson,
            request.StopOnError,
            request.TimeoutSeconds);
        seed.SetCreated(request.CreatorUserId);

        _dbContext.Seeds.Add(seed);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return SeedHandlerHelpers.ToDetailDto(seed);
    }
}
