/*
 * Lists the shared reports of one test run for a given organization, newest first. The run and its
 * suite are loaded from the testing context. The projects context then checks that the suite's
 * project belongs to the requested organization. Soft-deleted runs and reports are left out. Each
 * report becomes a DTO carrying the run's public ID, a relative share path built from its token,
 * and its access level as a lowercase string.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetSharedReportsByTestRun;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetSharedReportsByTestRunQueryHandler
    : IQueryHandler<GetSharedReportsByTestRunQuery, IReadOnlyList<SharedReportDto>>
{
    /// <summary>
    /// Reads runs and reports; queried first so the project ID can be taken from the run's suite.
    /// </summary>
    private readonly TestingDbContext _dbContext;
    /// <summary>
    /// Used only to check project ownership against the organization.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSharedReportsByTestRunQueryHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<IReadOnlyList<SharedReportDto>> Handle(
        GetSharedReportsByTestRunQuery request,
        CancellationToken cancellationToken)
    {
        // Verify test run exists
        var testRun = await _dbContext.TestRuns
            .AsNoTracking()
            .Include(r => r.TestSuite)
            .FirstOrDefaultAsync(
                r => r.PublicId == request.TestRunPublicId && !r.IsDeleted,
                cancellationToken);

        if (testRun is null)
        {
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");
        }

        // Verify the test run's project belongs to the given organization
        var orgMatches = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(
                p => p.Id == testRun.TestSuite.ProjectId
                     && p.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (!orgMatches)
        {
            // Uses the same message and code as a missing run, so a run in another organization
            // looks the same to the caller as one that does not exist.
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");
        }

        // An empty list is returned when the run has no live reports. The access level is the enum
        // member name lowercased, and the URL is a relative path holding only the share token.
        var reports = await _dbContext.SharedReports
            .AsNoTracking()
            .Where(s => s.TestRunId == testRun.Id && !s.IsDeleted)
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => new SharedReportDto(
                s.PublicId,
                testRun.PublicId,
                s.ShareToken,
                $"/shared/reports/{s.ShareToken}",
                s.ExpiresAt,
                s.AccessLevel.ToString().ToLowerInvariant(),
                s.CreatedAt))
            .ToListAsync(cancellationToken);

        return reports;
    }
}
