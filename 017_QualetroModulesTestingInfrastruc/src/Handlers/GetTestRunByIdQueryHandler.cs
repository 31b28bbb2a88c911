/*
 * Loads one test run by its public ID and builds a detail DTO for the calling organization. The
 * run and its suite come from the testing context, and ownership is checked against the projects
 * context. Test case names are then batch-loaded, and the environment is resolved through the
 * projects module. The steps must run in this order because each later step reads the suite's
 * project ID or the result list loaded first.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetTestRunById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Answers GetTestRunByIdQuery using two database contexts plus the projects module contract.
/// </summary>
public class GetTestRunByIdQueryHandler : IQueryHandler<GetTestRunByIdQuery, TestRunDetailDto>
{
    // Cap per-run results loaded into memory
    private const int MaxResultsPerRun = 1000;

    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IProjectsModule _projectsModule;

    public GetTestRunByIdQueryHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IProjectsModule projectsModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _projectsModule = projectsModule;
    }

    /// <summary>
    /// The result list holds at most MaxResultsPerRun entries, ordered by Order, so a run with more
    /// results returns only the first 1000. TotalCases and the other counters still come from the
    /// run itself.
    /// </summary>
    public async Task<TestRunDetailDto> Handle(GetTestRunByIdQuery request, CancellationToken cancellationToken)
    {
        // Step 1: Load test run with results (org scoping applied via query filter)
        var testRun = await _dbContext.TestRuns
            .AsNoTracking()
            .AsSplitQuery()
            .Include(r => r.TestSuite)
            .Include(r => r.Results.OrderBy(res => res.Order).Take(MaxResultsPerRun))
            .FirstOrDefaultAsync(r => r.PublicId == request.TestRunPublicId && !r.IsDeleted, cancellationToken);

        if (testRun == null)
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");

        // Step 2: Verify the caller's org owns this test run's project.
        // This closes the cross-module UUID-leak user-authorization gap.
        var orgOwnsProject = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == testRun.TestSuite!.ProjectId
                        && p.OrganizationId == request.OrganizationId,
                cancellationToken);

        // Throws the same exception and code as a missing run, so a run belonging to another
        // organization cannot be told apart from one that does not exist.
        if (!orgOwnsProject)
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");

        // Step 3: Collect unique test case IDs and batch-load names
        var caseIds = testRun.Results.Select(r => r.TestCaseId).Distinct().ToList();

        // One query loads all distinct case IDs instead of one query per result. With query
        // filters off, the explicit OrganizationId condition is what keeps the lookup inside the
        // caller's organization.
        var testCases = await _dbContext.TestCases
            .AsNoTracking()
            .IgnoreQueryFilters() // Include soft-deleted cases for historical accuracy
            .Where(tc => caseIds.Contains(tc.Id) && tc.OrganizationId == request.OrganizationId)
            .Select(tc => new
            {
                tc.Id,
                tc.PublicId,
                tc.Name,
                tc.IsDeleted
            })
            .ToDictionaryAsync(tc => tc.Id, cancellationToken);

        // Step 4: Map results with their test case names
        var results = testRun.Results.Select(r =>
        {
            // A case that is not found leaves testCase null, which gives Guid.Empty and the name
            // "(deleted)". A soft-deleted case named "Login" shows as "Login (deleted)".
            testCases.TryGetValue(r.TestCaseId, out var testCase);
            return new TestResultDto(
                r.PublicId,
                testCase?.PublicId ?? Guid.Empty,
                testCase != null
                    ? (testCase.IsDeleted ? $"{testCase.Name} (deleted)" : testCase.Name)
                    : "(deleted)",
                r.Order,
                r.Passed,
                r.StatusCode,
                r.StatusText,
                r.ElapsedMs,
                r.Error,
                r.DataRowIndex,
                r.IsPending,
                r.IsBlocked);
        }).ToList();

        // Resolve environment through Projects module contract
        var environments = await _projectsModule.GetEnvironmentsForProjectAsync(
            testRun.TestSuite!.ProjectId, cancellationToken);

        // Env stays null when the run has no environment or its ID is absent from the project's
        // list, so both environment fields in the DTO become null.
        var env = testRun.EnvironmentId.HasValue
            ? environments.FirstOrDefault(e => e.Id == testRun.EnvironmentId.Value)
            : null;

        // Status is sent as its enum name in lower case.
        return new TestRunDetailDto(
            testRun.PublicId,
            testRun.TestSuite!.PublicId,
            testRun.TestSuite.Name,
            testRun.StartedAt,
            testRun.CompletedAt,
            testRun.DurationMs,
            testRun.Status.ToString().ToLowerInvariant(),
            testRun.TotalCases,
            testRun.PassedCases,
            testRun.FailedCases,
            results,
            testRun.CreatedAt,
            testRun.PendingCases,
            env?.PublicId,
            env?.Name,
            testRun.BaselineVersionNumber,
            testRun.BaselineIsFrozen,
            testRun.BlockedCases);
    }
}
