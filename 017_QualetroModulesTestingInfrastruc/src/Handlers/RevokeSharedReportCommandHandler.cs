/*
 * Revokes a shared test-run report for a user. It loads the non-deleted report with its run and
 * suite, confirms the suite's project is in the requesting organization, then revokes the report
 * and saves.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.RevokeSharedReport;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class RevokeSharedReportCommandHandler(
    TestingDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : ICommandHandler<RevokeSharedReportCommand>
{
    public async Task Handle(RevokeSharedReportCommand request, CancellationToken cancellationToken)
    {
        // The run and suite are included because the organization check reads
        // TestRun.TestSuite.ProjectId, and this query is what populates those navigations.
        var sharedReport = await dbContext.SharedReports
            .Include(s => s.TestRun)
                .ThenInclude(r => r.TestSuite)
            .FirstOrDefaultAsync(
                s => s.PublicId == request.SharedReportPublicId && !s.IsDeleted,
                cancellationToken);

        if (sharedReport is null)
        {
            throw new NotFoundException("Shared report not found.", "SHARED_REPORT_NOT_FOUND");
        }

        // Organization scope resolves via the run's parent suite.
        var inOrganization = await projectsDbContext.Projects.AsNoTracking()
            .AnyAsync(
                p => p.Id == sharedReport.TestRun.TestSuite.ProjectId
                     && p.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (!inOrganization)
        {
            // Reuses the exact message and code of the missing-report case, so a report from
            // another organization looks the same as one that does not exist.
            throw new NotFoundException("Shared report not found.", "SHARED_REPORT_NOT_FOUND");
        }

        sharedReport.Revoke(request.UserId);

        // Writes the state change made by Revoke through the same context that loaded the report.
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
