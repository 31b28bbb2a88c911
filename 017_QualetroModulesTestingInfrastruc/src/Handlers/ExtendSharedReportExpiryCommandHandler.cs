/*
 * Moves the expiry of an organization's shared report to a new point counted from now. The report
 * is loaded tracked with its run and suite, so the suite's project can be checked against the
 * requesting organization. The requested hours are clamped before the entity records the new
 * expiry and the modifying user, and a single save persists both. The returned DTO repeats the
 * report data and includes a relative share path built from the token.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.ExtendSharedReportExpiry;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ExtendSharedReportExpiryCommandHandler : ICommandHandler<ExtendSharedReportExpiryCommand, SharedReportDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public ExtendSharedReportExpiryCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SharedReportDto> Handle(ExtendSharedReportExpiryCommand request, CancellationToken cancellationToken)
    {
        // Loaded without AsNoTracking so the changes made below are written by SaveChangesAsync.
        var sharedReport = await _dbContext.SharedReports
            .Include(s => s.TestRun)
            .ThenInclude(r => r.TestSuite)
            .FirstOrDefaultAsync(s => s.PublicId == request.SharedReportPublicId && !s.IsDeleted, cancellationToken);

        if (sharedReport is null)
        {
            throw new NotFoundException("Shared report not found.", "SHARED_REPORT_NOT_FOUND");
        }

        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p => p.Id == sharedReport.TestRun.TestSuite.ProjectId && p.OrganizationId == request.OrganizationId, cancellationToken);

        if (!project)
        {
            throw new NotFoundException("Shared report not found.", "SHARED_REPORT_NOT_FOUND");
        }

        // Clamped to the range 1 to 720 hours: 0 becomes 1, 1000 becomes 720, 48 stays 48; the new
        // expiry is counted from the current UTC time, not from the old expiry.
        var hours = Math.Max(1, Math.Min(request.ExpiresInHours, 720));
        var newExpiry = DateTime.UtcNow.AddHours(hours);

        sharedReport.ExtendExpiry(newExpiry);
        // Runs before the save so the modification data is persisted in the same SaveChangesAsync
        // call as the new expiry.
        sharedReport.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new SharedReportDto(
            sharedReport.PublicId,
            sharedReport.TestRun.PublicId,
            sharedReport.ShareToken,
            $"/shared/reports/{sharedReport.ShareToken}",
            sharedReport.ExpiresAt,
            sharedReport.AccessLevel.ToString().ToLowerInvariant(),
            sharedReport.CreatedAt);
    }
}
