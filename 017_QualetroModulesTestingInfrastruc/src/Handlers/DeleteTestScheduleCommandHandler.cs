/*
 * Deletes a test schedule once the project of its test suite is shown to belong to the request's
 * organization, then removes the schedule from the scheduling service. The database deletion is
 * saved first and unregistering runs afterwards, so the scheduler's own write is not mixed into
 * this context's save.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.DeleteTestSchedule;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteTestScheduleCommandHandler : ICommandHandler<DeleteTestScheduleCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IScheduledTestService _scheduledTestService;

    public DeleteTestScheduleCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext, IScheduledTestService scheduledTestService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _scheduledTestService = scheduledTestService;
    }

    public async Task Handle(DeleteTestScheduleCommand request, CancellationToken cancellationToken)
    {
        // TestSuite is included because its ProjectId is needed for the organization check below.
        var schedule = await _dbContext.TestSchedules
            .Include(s => s.TestSuite)
            .FirstOrDefaultAsync(s => s.PublicId == request.SchedulePublicId && !s.IsDeleted, cancellationToken);

        if (schedule == null)
        {
            throw new NotFoundException("Schedule not found.", "SCHEDULE_NOT_FOUND");
        }

        // Casting the id to long? makes FirstOrDefaultAsync return null when no project matches,
        // rather than 0; a schedule whose suite's project sits in another organization therefore
        // gets the project-not-found error.
        var projectExists = await _projectsDbContext.Projects
            .Where(p => p.Id == schedule.TestSuite.ProjectId && p.OrganizationId == request.OrganizationId)
            .Select(p => (long?)p.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (projectExists is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // The deletion is persisted before unregistering, so if UnregisterScheduleAsync throws,
        // the schedule stays deleted in the database.
        schedule.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // After the save: the scheduler saves the row in its own scope, which changes its row version.
        await _scheduledTestService.UnregisterScheduleAsync(schedule.Id, cancellationToken);
    }
}
