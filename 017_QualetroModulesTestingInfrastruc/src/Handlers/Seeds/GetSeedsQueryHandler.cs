/*
 * Pages through a project's non-deleted seeds ordered by name, and returns the page as list DTOs
 * together with the count of all matching seeds.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetSeeds;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;

public class GetSeedsQueryHandler : IQueryHandler<GetSeedsQuery, SeedListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;

    public GetSeedsQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDb)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
    }

    public async Task<SeedListDto> Handle(GetSeedsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        var baseQuery = _dbContext.Seeds.AsNoTracking()
            .Where(s => s.ProjectId == projectId && !s.IsDeleted);

        // The count runs before Skip and Take, so the total covers every matching seed and not
        // only the current page.
        var total = await baseQuery.CountAsync(cancellationToken);

        // Out-of-range paging values are clamped rather than rejected: Skip -5 becomes 0, Take 0
        // becomes 1 and Take 1000 becomes 500.
        var skip = Math.Max(0, request.Skip);
        var take = Math.Clamp(request.Take, 1, 500);

        var rows = await baseQuery.OrderBy(s => s.Name).Skip(skip).Take(take).ToListAsync(cancellationToken);

        // List DTOs carry step counts only, and a malformed sequence is counted as 0 instead of
        // failing the whole page.
        return new SeedListDto(rows.Select(SeedHandlerHelpers.ToListDto).ToList(), total);
    }
}
