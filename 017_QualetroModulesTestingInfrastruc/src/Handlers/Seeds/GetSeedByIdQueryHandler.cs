/*
 * Returns the full detail view of one seed. The project is resolved from the organization and
 * project public id, the seed is read untracked from that project with deleted rows skipped, and
 * the entity is mapped by SeedHandlerHelpers.ToDetailDto, which parses both step sequences.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetSeedById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;

public class GetSeedByIdQueryHandler : IQueryHandler<GetSeedByIdQuery, SeedDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;

    public GetSeedByIdQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDb)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
    }

    public async Task<SeedDetailDto> Handle(GetSeedByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        var seed = await _dbContext.Seeds.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == request.SeedPublicId
                && s.ProjectId == projectId
                && !s.IsDeleted, cancellationToken);

        if (seed is null)
            throw new NotFoundException("Seed not found.", "SEED_NOT_FOUND");

        // ToDetailDto deserializes the stored sequence JSON, so a seed whose JSON no longer parses
        // surfaces here as a ValidationException rather than as a partial result.
        return SeedHandlerHelpers.ToDetailDto(seed);
    }
}
