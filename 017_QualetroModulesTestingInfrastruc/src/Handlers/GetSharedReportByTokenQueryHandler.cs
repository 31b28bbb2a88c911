/*
 * Turns a share token into a read-only view of a test run report. The shared-report row is
 * validated first: a missing or expired link raises not-found, and a team-only link requires the
 * caller's organization to match the report's. Only after these checks is the run loaded with its
 * suite and ordered results. TestRunExportDataBuilder then builds the report body from that run.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetSharedReportByToken;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetSharedReportByTokenQueryHandler
    : IQueryHandler<GetSharedReportByTokenQuery, SharedReportViewDto>
{
    private readonly TestingDbContext _dbContext;

    public GetSharedReportByTokenQueryHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<SharedReportViewDto> Handle(GetSharedReportByTokenQuery request, CancellationToken cancellationToken)
    {
        // Global query filters are bypassed here, so soft deletion is checked explicitly in the
        // predicate and the token alone selects the row.
        var sharedReport = await _dbContext.SharedReports
            .AsNoTracking()
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.ShareToken == request.ShareToken && !s.IsDeleted, cancellationToken);

        if (sharedReport == null)
        {
            throw new NotFoundException("Shared report not found.", "SHARED_REPORT_NOT_FOUND");
        }

        // An expired link raises the same not-found exception type as a missing one and differs
        // only by its error code.
        if (sharedReport.IsExpired())
        {
            throw new NotFoundException("Shared report has expired.", "SHARED_REPORT_EXPIRED");
        }

        // Team-only links need the caller's organization: anonymous callers are asked to sign in,
        // callers from another organization are refused.
        if (sharedReport.AccessLevel == SharedReportAccessLevel.Team)
        {
            if (!request.CallerOrganizationId.HasValue)
            {
                throw new UnauthorizedException(
                    "This report is restricted to team members. Sign in to view it.",
                    "SHARED_REPORT_TEAM_ONLY");
            }

            if (request.CallerOrganizationId.Value != sharedReport.OrganizationId)
            {
                throw new ForbiddenException("This report is restricted to members of its team.", "SHARED_REPORT_TEAM_ONLY");
            }
        }

        // Filters are bypassed again, so deleted runs, suites, results and test cases are excluded
        // by hand; the filtered include keeps live results sorted by Order, and AsSplitQuery loads
        // the includes through separate SQL queries.
        var testRun = await _dbContext.TestRuns
            .AsNoTracking()
            .AsSplitQuery()
            .IgnoreQueryFilters()
            .Include(r => r.TestSuite)
            .Include(r => r.Results.Where(res => !res.IsDeleted && !res.TestCase.IsDeleted).OrderBy(res => res.Order))
                .ThenInclude(res => res.TestCase)
            .FirstOrDefaultAsync(r => r.Id == sharedReport.TestRunId
                                      && !r.IsDeleted
                                      && !r.TestSuite.IsDeleted, cancellationToken);

        // A run deleted after sharing still yields not-found even though the link itself passed
        // every check.
        if (testRun == null)
        {
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");
        }

        var exportData = Services.TestRunExportDataBuilder.Build(testRun);

        // The access level is sent as the lowercase enum name, so Team becomes "team".
        return new SharedReportViewDto(
            sharedReport.ShareToken,
            sharedReport.AccessLevel.ToString().ToLowerInvariant(),
            sharedReport.ExpiresAt,
            exportData);
    }
}
