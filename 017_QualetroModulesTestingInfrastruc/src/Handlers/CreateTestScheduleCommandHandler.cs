/*
 * Creates a test schedule for a suite, then returns it as a DTO. The suite is looked up first, and
 * must not be soft-deleted. Its project is then checked against the caller's organization. After
 * that the cron expression is validated, and any requested environment must belong to the same
 * project. The schedule is saved before it is registered with the scheduled-test service, and only
 * enabled schedules are registered. The saved entity is then reloaded, so the returned values
 * match the database.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.CreateTestSchedule;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CreateTestScheduleCommandHandler : ICommandHandler<CreateTestScheduleCommand, TestScheduleDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IScheduledTestService _scheduledTestService;

    public CreateTestScheduleCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IScheduledTestService scheduledTestService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _scheduledTestService = scheduledTestService;
    }

    public async Task<TestScheduleDto> Handle(CreateTestScheduleCommand request, CancellationToken cancellationToken)
    {
        // Verify test suite exists and belongs to project
        var testSuite = await _dbContext.TestSuites
            .Where(ts => ts.PublicId == request.TestSuitePublicId && !ts.IsDeleted)
            .Select(ts => new { ts.Id, ts.Name, ts.ProjectId })
            .FirstOrDefaultAsync(cancellationToken);

        // A null result covers two cases: no suite has that public id, or the suite is
        // soft-deleted. Both raise the same not-found error.
        if (testSuite == null)
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // Verify project access via organization
        var project = await _projectsDbContext.Projects
            .Where(p => p.Id == testSuite.ProjectId && p.OrganizationId == request.OrganizationId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // The organization filter means a suite whose project belongs to another organization is
        // reported as PROJECT_NOT_FOUND.
        if (project == null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Validate cron expression
        if (!ScheduledTestService.IsValidCronExpression(request.CronExpression))
            throw new ValidationException("Invalid cron expression.", "INVALID_CRON_EXPRESSION");

        // Resolve environment if specified
        long? environmentId = null;
        // The environment must belong to the suite's own project. Casting to long? makes
        // FirstOrDefaultAsync return null when nothing matches, rather than 0, so the check below
        // can detect it.
        if (request.EnvironmentPublicId.HasValue)
        {
            environmentId = await _projectsDbContext.Environments
                .Where(e => e.PublicId == request.EnvironmentPublicId.Value
                    && e.ProjectId == testSuite.ProjectId)
                .Select(e => (long?)e.Id)
                .FirstOrDefaultAsync(cancellationToken);

            if (environmentId == null)
                throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
        }

        var schedule = TestSchedule.Create(
            testSuite.Id,
            request.Name,
            request.CronExpression,
            request.Description,
            request.Timezone,
            environmentId,
            request.IsEnabled);

        schedule.SetCreated(request.CreatorUserId);

        _dbContext.TestSchedules.Add(schedule);

        // The row is saved before registration, because the service is handed only schedule.Id.
        await _dbContext.SaveChangesAsync(cancellationToken);

        if (request.IsEnabled)
        {
            await _scheduledTestService.RegisterScheduleAsync(schedule.Id, cancellationToken);
            // ReloadAsync overwrites the tracked values with what is stored in the database. Any
            // changes the service made to the row, such as run times, therefore appear in the DTO.
            // Disabled schedules skip both steps and return the values as saved.
            await _dbContext.Entry(schedule).ReloadAsync(cancellationToken);
        }

        // The suite and environment public ids are echoed from the request. The suite name comes
        // from the earlier projection.
        return new TestScheduleDto(
            schedule.PublicId,
            request.TestSuitePublicId,
            testSuite.Name,
            schedule.Name,
            schedule.Description,
            schedule.CronExpression,
            schedule.Timezone,
            request.EnvironmentPublicId,
            schedule.IsEnabled,
            schedule.LastRunAt,
            schedule.NextRunAt,
            schedule.CreatedAt,
            schedule.ModifiedAt);
    }
}
