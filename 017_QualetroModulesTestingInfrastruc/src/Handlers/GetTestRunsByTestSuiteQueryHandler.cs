/*
 * Returns one page of a test suite's runs, newest first, along with a count of all matching runs.
 * The suite is read from the testing database, then checked against the requesting organization in
 * the projects database. The project's environments are fetched once and keyed by internal id.
 * They are used both to turn the optional environment public id into a filter and to add each
 * run's environment public id and name. The environment, own-runs and live-shared-report filters
 * all narrow one query before it is counted and paged.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetTestRunsByTestSuite;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Handles the GetTestRunsByTestSuiteQuery by querying test runs directly.
/// Also enriches results with environment metadata from the Projects module.
/// </summary>
public class GetTestRunsByTestSuiteQueryHandler : IQueryHandler<GetTestRunsByTestSuiteQuery, TestRunListDto>
{
    private readonly TestingDbContext _dbContext;
    /// <summary>
    /// Read only to confirm that the suite's project belongs to the requesting organization.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IProjectsModule _projectsModule;

    public GetTestRunsByTestSuiteQueryHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IProjectsModule projectsModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _projectsModule = projectsModule;
    }

    /// <summary>
    /// Order matters here: the suite and organization checks run before any run data is read, and
    /// envById must exist before both the filter resolution and the final mapping use it.
    /// </summary>
    public async Task<TestRunListDto> Handle(GetTestRunsByTestSuiteQuery request, CancellationToken cancellationToken)
    {
        var testSuite = await _dbContext.TestSuites
            .AsNoTracking()
            .Where(ts => ts.PublicId == request.TestSuitePublicId && !ts.IsDeleted)
            .Select(ts => new { ts.Id, ts.Name, ts.ProjectId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // Verify org ownership via a lightweight project-org check
        var orgMatch = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == testSuite.ProjectId && p.OrganizationId == request.OrganizationId, cancellationToken);

        if (!orgMatch)
        {
            // Uses the same message and code as a missing suite, so a suite in another
            // organization looks absent rather than forbidden.
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");
        }

        // Load all environments for this project once (for both filtering and DTO mapping)
        var environments = await _projectsModule.GetEnvironmentsForProjectAsync(
            testSuite.ProjectId, cancellationToken);
        // Keyed by internal id because runs store EnvironmentId; duplicate ids would make
        // ToDictionary throw.
        var envById = environments.ToDictionary(e => e.Id);

        // Resolve and validate environment filter
        long? envId = null;
        if (request.EnvironmentPublicId.HasValue)
        {
            var matchedEnv = envById.Values.FirstOrDefault(e => e.PublicId == request.EnvironmentPublicId.Value);
            if (matchedEnv is null)
            {
                // An environment public id that is not among this project's environments yields an
                // empty page with count 0 rather than an error.
                return new TestRunListDto([], 0);
            }
            envId = matchedEnv.Id;
        }

        var query = _dbContext.TestRuns
            .AsNoTracking()
            .Where(r => r.TestSuiteId == testSuite.Id);

        // Apply environment filter if specified
        if (envId.HasValue)
        {
            query = query.Where(r => r.EnvironmentId == envId.Value);
        }

        // Apply run filter
        query = request.Filter switch
        {
            TestRunFilter.MyRuns when request.CurrentUserId.HasValue =>
                query.Where(r => r.CreatedBy == request.CurrentUserId.Value),

            TestRunFilter.Shared =>
                query.Where(r =>
                    _dbContext.SharedReports
                        .Any(s => s.TestRunId == r.Id && !s.IsDeleted && s.ExpiresAt > DateTime.UtcNow)),

            // TestRunFilter.All or My with no currentUserId → no additional filter
            _ => query
        };

        // Counted before Skip/Take, so with 45 matching runs, Skip 40 and Take 20 the page holds 5
        // rows but totalCount is 45.
        var totalCount = await query.CountAsync(cancellationToken);

        // Only the columns needed for the DTO are projected, so full entities are not loaded.
        var results = await query
            .OrderByDescending(r => r.StartedAt)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(r => new
            {
                r.PublicId, r.StartedAt, r.CompletedAt, r.DurationMs, r.Status,
                r.TotalCases, r.PassedCases, r.FailedCases, r.PendingCases, r.BlockedCases,
                r.EnvironmentId, r.BaselineVersionNumber, r.BaselineIsFrozen
            })
            .ToListAsync(cancellationToken);

        return new TestRunListDto(
            results.Select(r =>
            {
                // A run with no environment, or with an id not among this project's environments,
                // gets null environment fields.
                var env = r.EnvironmentId != null
                    ? envById.GetValueOrDefault(r.EnvironmentId.Value)
                    : null;

                // Status is sent as its enum name in lower case, and the suite's public id and
                // name come from the request and the earlier lookup, not from the run.
                return new TestRunDto(
                    r.PublicId,
                    request.TestSuitePublicId,
                    testSuite.Name,
                    r.StartedAt,
                    r.CompletedAt,
                    r.DurationMs,
                    r.Status.ToString().ToLowerInvariant(),
                    r.TotalCases,
                    r.PassedCases,
                    r.FailedCases,
                    r.PendingCases,
                    EnvironmentId: env?.PublicId,
                    EnvironmentName: env?.Name,
                    BaselineVersionNumber: r.BaselineVersionNumber,
                    BaselineIsFrozen: r.BaselineIsFrozen,
                    BlockedCases: r.BlockedCases);
            }).ToList(),
            totalCount);
    }
}
