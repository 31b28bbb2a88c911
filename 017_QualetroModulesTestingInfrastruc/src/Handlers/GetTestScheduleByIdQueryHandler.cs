/*
 * Fetches one test schedule by public id and maps it to a TestScheduleDto using two database
 * contexts. The testing context supplies the schedule and its suite; the projects context checks
 * that the suite's project belongs to the caller's organization and converts the optional
 * environment id to its public id.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetTestScheduleById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestScheduleByIdQueryHandler
    : IQueryHandler<GetTestScheduleByIdQuery, TestScheduleDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetTestScheduleByIdQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestScheduleDto> Handle(
        GetTestScheduleByIdQuery request,
        CancellationToken cancellationToken)
    {
        // Soft-deleted schedules count as missing; TestSuite is included because the project check
        // and the DTO both read it.
        var schedule = await _dbContext.TestSchedules
            .AsNoTracking()
            .Include(s => s.TestSuite)
            .FirstOrDefaultAsync(s => s.PublicId == request.SchedulePublicId && !s.IsDeleted, cancellationToken);

        if (schedule == null)
        {
            throw new NotFoundException("Schedule not found.", "SCHEDULE_NOT_FOUND");
        }

        // Projects only the id, as the query just proves ownership: a schedule from another
        // organization yields PROJECT_NOT_FOUND.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.Id == schedule.TestSuite!.ProjectId && p.OrganizationId == request.OrganizationId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (project == null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        Guid? environmentPublicId = null;

        // If the environment row is gone, the nullable cast makes the result null instead of an
        // empty Guid.
        if (schedule.EnvironmentId.HasValue)
        {
            environmentPublicId = await _projectsDbContext.Environments
                .AsNoTracking()
                .Where(e => e.Id == schedule.EnvironmentId.Value)
                .Select(e => (Guid?)e.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Only public ids leave the handler; internal ids stay out of the DTO.
        return new TestScheduleDto(
            schedule.PublicId,
            schedule.TestSuite!.PublicId,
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
