/*
 * Reports a test run's progress in a lightweight form. It loads the run with its suite read-only
 * and rejects runs that are missing, soft-deleted or whose project belongs to another
 * organization, all with the same not-found error. Completed cases are counted from stored
 * results, while totals and pass/fail counts come from the run itself. Elapsed time is live for a
 * running run and stored otherwise.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetCliRunStatus;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetCliRunStatusQueryHandler : IQueryHandler<GetCliRunStatusQuery, CliRunStatusDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetCliRunStatusQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<CliRunStatusDto> Handle(GetCliRunStatusQuery request, CancellationToken cancellationToken)
    {
        var testRun = await _dbContext.TestRuns
            .AsNoTracking()
            .Include(r => r.TestSuite)
            .FirstOrDefaultAsync(r => r.PublicId == request.TestRunPublicId && !r.IsDeleted, cancellationToken);

        if (testRun is null)
        {
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");
        }

        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == testRun.TestSuite.ProjectId && p.OrganizationId == request.OrganizationId, cancellationToken);

        if (!project)
        {
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");
        }

        // Counts every stored result row for the run's internal Id, independent of the PassedCases
        // and FailedCases counters kept on the run.
        var completedCases = await _dbContext.TestResults
            .AsNoTracking()
            .CountAsync(r => r.TestRunId == testRun.Id, cancellationToken);

        // For a running run, elapsed time is measured from StartedAt to DateTime.UtcNow, so a run
        // started 2.5 s ago reports 2500; otherwise the stored DurationMs is used, or 0 when it is
        // null.
        var elapsedMs = testRun.Status == TestRunStatus.Running
            ? (long)(DateTime.UtcNow - testRun.StartedAt).TotalMilliseconds
            : testRun.DurationMs ?? 0;

        // Status is sent as the lowercased enum name, for example Running becomes "running".
        return new CliRunStatusDto(
            testRun.PublicId,
            testRun.Status.ToString().ToLowerInvariant(),
            completedCases,
            testRun.TotalCases,
            testRun.PassedCases,
            testRun.FailedCases,
            elapsedMs,
            testRun.StartedAt,
            testRun.CompletedAt);
    }
}
