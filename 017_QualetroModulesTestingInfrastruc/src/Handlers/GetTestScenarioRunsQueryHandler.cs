/*
 * Answers a paged request for one test scenario's runs by resolving the scenario's internal id
 * from its public id, rejecting a missing or deleted scenario with a not-found error, then
 * counting and paging its non-deleted runs newest-first.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetTestScenarioRuns;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestScenarioRunsQueryHandler : IQueryHandler<GetTestScenarioRunsQuery, TestScenarioRunListDto>
{
    private readonly TestingDbContext _dbContext;

    public GetTestScenarioRunsQueryHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestScenarioRunListDto> Handle(GetTestScenarioRunsQuery request, CancellationToken cancellationToken)
    {
        // Only the internal Id is projected, because it is all the run filter below needs.
        var scenario = await _dbContext.TestScenarios.AsNoTracking()
            .Where(s => s.PublicId == request.ScenarioPublicId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (scenario == null)
        {
            throw new NotFoundException("Test scenario not found.", "TEST_SCENARIO_NOT_FOUND");
        }

        var query = _dbContext.TestScenarioRuns.AsNoTracking()
            .Where(r => r.TestScenarioId == scenario.Id && !r.IsDeleted)
            .OrderByDescending(r => r.StartedAt);

        // Counting the unpaged query makes the total cover every matching run, not just the
        // returned page.
        var totalCount = await query.CountAsync(cancellationToken);

        // Paging follows the descending StartedAt order, so Skip 20 and Take 10 return the 21st to
        // 30th most recent runs.
        var runs = await query
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(r => new TestScenarioRunDto(
                r.PublicId,
                r.StartedAt,
                r.CompletedAt,
                r.DurationMs,
                r.Status.ToString().ToLowerInvariant(),
                r.TotalSteps,
                r.PassedSteps,
                r.FailedSteps,
                r.SkippedSteps))
            .ToListAsync(cancellationToken);

        return new TestScenarioRunListDto(runs, totalCount);
    }
}
