/*
 * Builds a read-only EF Core query for test scenarios with their graph attached: non-deleted steps
 * in Order sequence and, for each step's test case, non-deleted request headers, enabled
 * non-deleted assertions and non-deleted response extractions, ordered where sorted. AsNoTracking
 * returns untracked entities, so edits to them are not saved by this context, and AsSplitQuery
 * loads each collection with its own SQL statement.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Steps is included three times with identical filter and ordering because each repetition opens a
/// path to one test case collection, and EF Core rejects differing filters on the same navigation.
/// </summary>
public static class TestScenarioExecutionQuery
{
    /// <summary>
    /// Returns an IQueryable for the scenario with fully eager-loaded object graph.
    /// Caller is responsible for calling FirstOrDefaultAsync or ToListAsync.
    /// </summary>
    public static IQueryable<TestScenario> BuildLoad(TestingDbContext dbContext) =>
        dbContext.TestScenarios
            .AsNoTracking()
            .AsSplitQuery()
            .Include(s => s.Steps
                .Where(st => !st.IsDeleted)
                .OrderBy(st => st.Order))
                .ThenInclude(st => st.TestCase!)
                    .ThenInclude(tc => tc.RequestConfig!)
                        .ThenInclude(rc => rc.Headers
                            .Where(h => !h.IsDeleted))
            .Include(s => s.Steps
                .Where(st => !st.IsDeleted)
                .OrderBy(st => st.Order))
                .ThenInclude(st => st.TestCase!)
                    .ThenInclude(tc => tc.Assertions
                        .Where(a => !a.IsDeleted && a.IsEnabled)
                        .OrderBy(a => a.Order))
            .Include(s => s.Steps
                .Where(st => !st.IsDeleted)
                .OrderBy(st => st.Order))
                .ThenInclude(st => st.TestCase!)
                    .ThenInclude(tc => tc.ResponseExtractions
                        .Where(e => !e.IsDeleted)
                        .OrderBy(e => e.Order));
}
