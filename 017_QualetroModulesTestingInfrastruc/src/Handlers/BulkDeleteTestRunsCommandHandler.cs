/*
 * Deletes test runs given by public id, but only those whose suite's project belongs to the
 * request's organization. Runs are read from the testing context, and their project ids are
 * checked against the separate projects context. Runs that are missing, already deleted or outside
 * the organization are skipped silently. The return value is the number of runs deleted, and
 * changes are saved only when it is above zero.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.BulkDeleteTestRuns;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class BulkDeleteTestRunsCommandHandler : ICommandHandler<BulkDeleteTestRunsCommand, int>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public BulkDeleteTestRunsCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<int> Handle(BulkDeleteTestRunsCommand request, CancellationToken cancellationToken)
    {
        // An empty id list returns before any database query.
        if (request.TestRunPublicIds.Count == 0)
        {
            return 0;
        }

        var testRuns = await _dbContext.TestRuns
            .Include(r => r.TestSuite)
            .Where(r => request.TestRunPublicIds.Contains(r.PublicId) && !r.IsDeleted)
            .ToListAsync(cancellationToken);

        if (testRuns.Count == 0)
        {
            return 0;
        }

        var projectIds = testRuns.Select(r => r.TestSuite.ProjectId).Distinct().ToList();
        // Projects that are missing or belong to another organization are absent from this list,
        // which excludes their runs. AsNoTracking fits because only ids are read.
        var accessibleProjectIds = await _projectsDbContext.Projects.AsNoTracking()
            .Where(p => projectIds.Contains(p.Id) && p.OrganizationId == request.OrganizationId)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        var deletedCount = 0;

        foreach (var testRun in testRuns)
        {
            // Skipping instead of throwing means the count can be lower than the number of ids
            // requested.
            if (!accessibleProjectIds.Contains(testRun.TestSuite.ProjectId))
            {
                continue;
            }

            testRun.Delete(request.UserId);
            deletedCount++;
        }

        // When nothing was deleted, no save is issued.
        if (deletedCount > 0)
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        return deletedCount;
    }
}
