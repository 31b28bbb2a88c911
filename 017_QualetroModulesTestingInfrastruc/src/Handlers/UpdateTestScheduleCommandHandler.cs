/*
 * Updates an existing test schedule and returns its refreshed view. It loads the schedule with its
 * suite from the testing context and checks through the projects context that the suite's project
 * belongs to the caller's organization. It then validates the cron expression and, if given,
 * resolves an environment within that same project. Finally it applies the changes, stamps the
 * modifier and saves; for an enabled schedule it then re-registers the schedule with the scheduled
 * test service and reloads the entity before building the DTO.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestSchedule;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Handler for UpdateTestScheduleCommand.
/// </summary>
public class UpdateTestScheduleCommandHandler(
    TestingDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IScheduledTestService scheduledTestService)
    : ICommandHandler<UpdateTestScheduleCommand, TestScheduleDto>
{
    /// <summary>
    /// Every check throws before the entity is changed, so a request that fails any check saves
    /// nothing.
    /// </summary>
    public async Task<TestScheduleDto> Handle(
        UpdateTestScheduleCommand request,
        CancellationToken cancellationToken)
    {
        // Fetch the existing schedule
        var schedule = await dbContext.TestSchedules
            .Include(s => s.TestSuite)
            .FirstOrDefaultAsync(s =>
                s.PublicId == request.SchedulePublicId &&
                !s.IsDeleted,
                cancellationToken);

        if (schedule == null)
        {
            throw new NotFoundException(
                "Schedule not found.",
                "SCHEDULE_NOT_FOUND");
        }

        // Validate organization context (IDOR prevention)
        var projectExists = await projectsDbContext.Projects
            .Where(p => p.Id == schedule.TestSuite.ProjectId &&
                       p.OrganizationId == request.OrganizationId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // The query matches on both project id and organization id, so a schedule whose project
        // belongs to another organization stops here instead of being updated.
        if (projectExists == null)
        {
            throw new NotFoundException(
                "Project not found.",
                "PROJECT_NOT_FOUND");
        }

        // Validate CRON expression
        if (!ScheduledTestService.IsValidCronExpression(request.CronExpression))
        {
            throw new ValidationException(
                "Invalid cron expression.",
                "INVALID_CRON_EXPRESSION");
        }

        // Resolve environment if specified
        long? environmentInternalId = null;
        // The public id is kept apart from the internal id because the entity stores the internal
        // id while the DTO exposes the public one; with no environment requested, both stay null
        // and null is passed on.
        Guid? environmentPublicId = null;
        if (request.EnvironmentPublicId != null)
        {
            // The lookup is limited to the schedule's own project, so an environment from another
            // project is reported as not found.
            var environment = await projectsDbContext.Environments
                .Where(e => e.PublicId == request.EnvironmentPublicId.Value &&
                           e.ProjectId == schedule.TestSuite.ProjectId)
                .Select(e => new { e.Id, e.PublicId })
                .FirstOrDefaultAsync(cancellationToken);

            if (environment == null)
            {
                throw new NotFoundException(
                    "Environment not found.",
                    "ENVIRONMENT_NOT_FOUND");
            }

            environmentInternalId = environment.Id;
            environmentPublicId = environment.PublicId;
        }

        // Update the schedule
        schedule.Update(
            name: request.Name,
            cronExpression: request.CronExpression,
            description: request.Description,
            timezone: request.Timezone,
            environmentId: environmentInternalId);

        // Stamped after Update and before saving, so the change and the modifier are written in
        // one save.
        schedule.SetModified(request.ModifierUserId);

        // The registration call below gets only the schedule's id, not the changed entity, so the
        // changes are saved first.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Refresh Hangfire job if enabled
        if (schedule.IsEnabled)
        {
            // A disabled schedule skips this step, so its returned NextRunAt is the value already
            // stored.
            await scheduledTestService.RegisterScheduleAsync(
                schedule.Id,
                cancellationToken);

            // Reload to pick up NextRunAt updated by RegisterScheduleAsync
            await dbContext.Entry(schedule).ReloadAsync(cancellationToken);
        }

        // EnvironmentId comes from the resolved local rather than the entity, so it is null
        // whenever the request named no environment.
        return new TestScheduleDto(
            Id: schedule.PublicId,
            TestSuiteId: schedule.TestSuite.PublicId,
            TestSuiteName: schedule.TestSuite.Name,
            Name: schedule.Name,
            Description: schedule.Description,
            CronExpression: schedule.CronExpression,
            Timezone: schedule.Timezone,
            EnvironmentId: environmentPublicId,
            IsEnabled: schedule.IsEnabled,
            LastRunAt: schedule.LastRunAt,
            NextRunAt: schedule.NextRunAt,
            CreatedAt: schedule.CreatedAt,
            ModifiedAt: schedule.ModifiedAt);
    }
}
