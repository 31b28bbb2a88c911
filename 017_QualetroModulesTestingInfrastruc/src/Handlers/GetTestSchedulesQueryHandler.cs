/*
 * Answers a paged request for one test suite's schedules, reading from the testing and projects
 * databases in separate untracked queries. It resolves the suite by public id and then checks
 * organization ownership through its project. It counts all matching schedules, fetches one page
 * ordered by name, and looks up environment public ids in one batch before building DTOs. A
 * missing suite or a project outside the caller's organization ends the request with a not-found
 * error.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetTestSchedules;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Handles <see cref="GetTestSchedulesQuery"/> by loading active (non-deleted)
/// test schedules for the requested test suite, verifying that the suite and
/// its parent project belong to the caller's organization, and returning a
/// projected list ordered by name.
/// </summary>
public class GetTestSchedulesQueryHandler : IQueryHandler<GetTestSchedulesQuery, TestScheduleListDto>
{
    private readonly TestingDbContext _dbContext;
    /// <summary>
    /// Projects and environments are read through this second context, so the joins across modules
    /// are done as separate queries in memory.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;

    public GetTestSchedulesQueryHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestScheduleListDto> Handle(
        GetTestSchedulesQuery request,
        CancellationToken cancellationToken)
    {
        // Only the id, name and project id are projected, enough to scope the schedule queries and
        // fill the suite name on each DTO.
        var testSuite = await _dbContext.TestSuites
            .AsNoTracking()
            .Where(ts => ts.PublicId == request.TestSuitePublicId && !ts.IsDeleted)
            .Select(ts => new { ts.Id, ts.Name, ts.ProjectId })
            .FirstOrDefaultAsync(cancellationToken);

        if (testSuite is null)
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // Filtering on organization here means a suite in another organization's project fails as
        // not found rather than leaking its schedules.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.Id == testSuite.ProjectId && p.OrganizationId == request.OrganizationId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (project is null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Counted before paging, so the total ignores Skip and Take: with 25 schedules, Skip 20
        // and Take 10 return 5 items and a total of 25.
        var totalCount = await _dbContext.TestSchedules
            .AsNoTracking()
            .Where(s => s.TestSuiteId == testSuite.Id && !s.IsDeleted)
            .CountAsync(cancellationToken);

        var items = await _dbContext.TestSchedules
            .AsNoTracking()
            .Where(s => s.TestSuiteId == testSuite.Id && !s.IsDeleted)
            .OrderBy(s => s.Name)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(s => new
            {
                s.PublicId,
                s.Name,
                s.Description,
                s.CronExpression,
                s.Timezone,
                s.EnvironmentId,
                s.IsEnabled,
                s.LastRunAt,
                s.NextRunAt,
                s.CreatedAt,
                s.ModifiedAt
            })
            .ToListAsync(cancellationToken);

        // Single batch resolution of internal environment ids to public ids.
        var environmentIds = items
            .Where(s => s.EnvironmentId.HasValue)
            .Select(s => s.EnvironmentId!.Value)
            .Distinct()
            .ToList();

        // An empty id list yields an empty map, so schedules without an environment skip the
        // lookup.
        var environmentMap = await _projectsDbContext.Environments
            .AsNoTracking()
            .Where(e => environmentIds.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.PublicId, cancellationToken);

        // An environment id missing from the map becomes a null public id rather than an error.
        return new TestScheduleListDto(
            items.Select(s => new TestScheduleDto(
                s.PublicId,
                request.TestSuitePublicId,
                testSuite.Name,
                s.Name,
                s.Description,
                s.CronExpression,
                s.Timezone,
                s.EnvironmentId.HasValue && environmentMap.TryGetValue(s.EnvironmentId.Value, out var envPublicId)
                    ? envPublicId
                    : null,
                s.IsEnabled,
                s.LastRunAt,
                s.NextRunAt,
                s.CreatedAt,
                s.ModifiedAt)).ToList(),
            totalCount);
    }
}
