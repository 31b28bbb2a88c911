/*
 * Creates a time-limited share link for a test run's report. Handle loads the run with its suite
 * and checks that the suite's project belongs to the caller's organization. It then clamps the
 * requested lifetime and saves a SharedReport. It returns the report's token along with a relative
 * URL built from that token.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.CreateSharedReport;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CreateSharedReportCommandHandler : ICommandHandler<CreateSharedReportCommand, SharedReportDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateSharedReportCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SharedReportDto> Handle(CreateSharedReportCommand request, CancellationToken cancellationToken)
    {
        // This is a read-only load. The suite is included because its ProjectId is needed for the
        // organization check, and deleted runs count as missing.
        var testRun = await _dbContext.TestRuns
            .AsNoTracking()
            .Include(r => r.TestSuite)
            .FirstOrDefaultAsync(r => r.PublicId == request.TestRunPublicId && !r.IsDeleted, cancellationToken);

        if (testRun == null)
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");

        // Verify org access via the project the test run's suite belongs to
        var projectBelongsToOrg = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == testRun.TestSuite.ProjectId && p.OrganizationId == request.OrganizationId, cancellationToken);

        // A run in another organization gets the same not-found error as a missing run, so the
        // caller cannot tell the two cases apart.
        if (!projectBelongsToOrg)
            throw new NotFoundException("Test run not found.", "TEST_RUN_NOT_FOUND");

        // The lifetime is clamped to 1–720 hours: 0 or a negative value becomes 1, 1000 becomes
        // 720, and 48 stays 48. The expiry is computed in UTC.
        var hours = Math.Max(1, Math.Min(request.ExpiresInHours, 720));
        var expiresAt = DateTime.UtcNow.AddHours(hours);

        var report = SharedReport.Create(testRun.Id, request.AccessLevel, expiresAt);
        report.SetCreated(request.CreatorUserId);
        _dbContext.SharedReports.Add(report);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new SharedReportDto(
            report.PublicId,
            testRun.PublicId,
            report.ShareToken,
            $"/shared/reports/{report.ShareToken}",
            report.ExpiresAt,
            report.AccessLevel.ToString().ToLowerInvariant(),
            report.CreatedAt);
    }
}
