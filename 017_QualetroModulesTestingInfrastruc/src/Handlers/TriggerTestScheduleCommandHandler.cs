/*
 * Runs a saved test schedule on demand. It loads the non-deleted schedule with its suite, checks
 * that the suite's project belongs to the requesting organization, and resolves the optional
 * environment's public id. It then sends an ExecuteTestSuiteCommand through MediatR with results
 * persisted, stamps the schedule's run time and modifier, saves, and returns the suite's most
 * recently started run as a TestRunDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.ExecuteTestSuite;
using Qualetro.Modules.Testing.Application.Commands.TriggerTestSchedule;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class TriggerTestScheduleCommandHandler
    : ICommandHandler<TriggerTestScheduleCommand, TestRunDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IMediator _mediator;

    public TriggerTestScheduleCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _mediator = mediator;
    }

    public async Task<TestRunDto> Handle(TriggerTestScheduleCommand request, CancellationToken cancellationToken)
    {
        // TestSuite is included because later steps read its ProjectId and PublicId; a
        // soft-deleted schedule is treated as missing.
        var schedule = await _dbContext.TestSchedules
            .Include(s => s.TestSuite)
            .FirstOrDefaultAsync(s => s.PublicId == request.SchedulePublicId && !s.IsDeleted, cancellationToken);
        if (schedule is null)
        {
            throw new NotFoundException("Schedule not found.", "SCHEDULE_NOT_FOUND");
        }

        // Filtering on both project id and OrganizationId means a schedule whose project belongs
        // to another organization gives not found instead of running.
        var organization = await _projectsDbContext.Projects
            .Where(p => p.Id == schedule.TestSuite.ProjectId && p.OrganizationId == request.OrganizationId)
            .Select(p => new { p.Id, p.PublicId })
            .FirstOrDefaultAsync(cancellationToken);
        if (organization is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        Guid? environmentPublicId = null;
        if (schedule.EnvironmentId.HasValue)
        {
            // The cast to Guid? makes a missing environment row give null rather than Guid.Empty,
            // so the run goes ahead with no environment.
            environmentPublicId = await _projectsDbContext.Environments
                .Where(e => e.Id == schedule.EnvironmentId.Value)
                .Select(e => (Guid?)e.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        var runCommand = new ExecuteTestSuiteCommand(
            request.OrganizationId,
            organization.PublicId,
            schedule.TestSuite.PublicId,
            environmentPublicId,
            request.TriggerUserId,
            PersistResults: true);

        // This is sent before the schedule is touched, so if execution throws, no run time is
        // recorded and nothing is saved.
        await _mediator.Send(runCommand, cancellationToken);

        schedule.RecordRun(DateTime.UtcNow);
        schedule.SetModified(request.TriggerUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Takes this suite's run with the latest StartedAt as the result; the Include supplies the
        // suite's public id and name for the DTO.
        var testRun = await _dbContext.TestRuns
            .Include(r => r.TestSuite)
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefaultAsync(r => r.TestSuiteId == schedule.TestSuiteId, cancellationToken);
        if (testRun is null)
        {
            throw new InvalidOperationException("Test run was not persisted.");
        }

        return new TestRunDto(
            testRun.PublicId,
            testRun.TestSuite.PublicId,
            testRun.TestSuite.Name,
            testRun.StartedAt,
            testRun.CompletedAt,
            testRun.DurationMs,
            testRun.Status.ToString().ToLowerInvariant(),
            testRun.TotalCases,
            testRun.PassedCases,
            testRun.FailedCases);
    }
}
