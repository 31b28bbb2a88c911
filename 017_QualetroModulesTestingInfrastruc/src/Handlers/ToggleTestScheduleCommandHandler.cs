/*
 * Enables or disables a stored test schedule and returns its resulting state as a DTO. The
 * schedule and its suite come from the testing context, and the suite's project is checked against
 * the request's organization in the projects context; either miss throws a not-found error. The
 * flag and modifier are saved first, then the scheduler service registers or unregisters the
 * schedule by its internal id. The entity is reloaded before the DTO is built, and the
 * environment's internal id is translated to its public id.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.ToggleTestSchedule;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ToggleTestScheduleCommandHandler(
    TestingDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IScheduledTestService scheduledTestService)
    : ICommandHandler<ToggleTestScheduleCommand, TestScheduleDto>
{
    public async Task<TestScheduleDto> Handle(
        ToggleTestScheduleCommand request,
        CancellationToken cancellationToken)
    {
        // Soft-deleted schedules are filtered out, so they fail the same way as an unknown id; the
        // Include is needed because TestSuite feeds the project check and the DTO.
        var schedule = await dbContext.TestSchedules
            .Include(s => s.TestSuite)
            .FirstOrDefaultAsync(s => s.PublicId == request.SchedulePublicId && !s.IsDeleted, cancellationToken);

        if (schedule is null)
        {
            throw new NotFoundException("Schedule not found.", "SCHEDULE_NOT_FOUND");
        }

        // Verify project is in the specified organization
        var projectInOrg = await projectsDbContext.Projects
            .Where(p => p.Id == schedule.TestSuite.ProjectId && p.OrganizationId == request.OrganizationId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // A schedule found in the testing data still fails here when its project belongs to a
        // different organization.
        if (projectInOrg is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        if (request.IsEnabled)
            schedule.Enable();
        else
            schedule.Disable();

        schedule.SetModified(request.ModifierUserId);
        await dbContext.SaveChangesAsync(cancellationToken);

        // The scheduler is called after SaveChangesAsync: it reads the stored flag and saves the
        // row in its own scope.
        if (request.IsEnabled)
            await scheduledTestService.RegisterScheduleAsync(schedule.Id, cancellationToken);
        else
            await scheduledTestService.UnregisterScheduleAsync(schedule.Id, cancellationToken);

        // Without this reload, the tracked entity would keep its pre-scheduler values and the DTO
        // would miss what the scheduler saved in its own scope.
        await dbContext.Entry(schedule).ReloadAsync(cancellationToken);

        // Look up environment PublicId
        Guid? environmentPublicId = null;
        if (schedule.EnvironmentId is not null)
        {
            // When no environment row matches, the result stays null, the same as a schedule
            // without an environment.
            environmentPublicId = await projectsDbContext.Environments
                .Where(e => e.Id == schedule.EnvironmentId.Value)
                .Select(e => (Guid?)e.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        return new TestScheduleDto(
            schedule.PublicId,
            schedule.TestSuite.PublicId,
            schedule.TestSuite.Name,
            schedule.Name,
            schedule.Description,
            schedule.CronExpression,
            schedule.Timezone,
            environmentPublicId,
            schedule.IsEnabled,
            schedule.LastRunAt,
            schedule.NextRunAt,
            schedule.CreatedAt,
            schedule.ModifiedAt);
    }
}
