/*
 * Turns a completed test run notification into lifecycle events for the run's status. It first
 * reads the owning project's organization, public id and name from the projects database without
 * tracking. It then builds the events from those values plus the notification's counts and
 * timings, and republishes each through the mediator. A missing project or any exception ends
 * handling with a log entry, and nothing is thrown back to the notification's publisher.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Domain.Events;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Handles TestRunCompletedEvent and publishes the corresponding lifecycle events
/// for the test run's status.
/// </summary>
public class TestRunCompletedEventHandler : INotificationHandler<TestRunCompletedEvent>
{
    private readonly IMediator _mediator;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ILogger<TestRunCompletedEventHandler> _logger;

    public TestRunCompletedEventHandler(
        IMediator mediator,
        ProjectsDbContext projectsDbContext,
        ILogger<TestRunCompletedEventHandler> logger)
    {
        _mediator = mediator;
        _projectsDbContext = projectsDbContext;
        _logger = logger;
    }

    public async Task Handle(TestRunCompletedEvent notification, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Handling TestRunCompletedEvent for test run {TestRunId}, status {Status}",
            notification.TestRunId, notification.Status);

        // The try block covers both the lookup and every publish. If one publish throws, the
        // events before it have already gone out and the ones after it are skipped.
        try
        {
            // Get project details for publish context
            var project = await _projectsDbContext.Projects
                .AsNoTracking()
                .Where(p => p.Id == notification.ProjectId)
                .Select(p => new { p.OrganizationId, p.PublicId, p.Name })
                .FirstOrDefaultAsync(cancellationToken);

            // FirstOrDefaultAsync yields null when no project has the notification's ProjectId, so
            // no events are built.
            if (project == null)
            {
                _logger.LogWarning("Cannot publish lifecycle events - project {ProjectId} not found", notification.ProjectId);
                return;
            }

            // Create and publish the lifecycle events for the status
            var lifecycleEvents = TestRunLifecycleEvent.CreateForStatus(
                status: notification.Status,
                organizationId: project.OrganizationId,
                projectId: notification.ProjectId,
                projectPublicId: project.PublicId,
                testSuiteId: 0,
                triggeredBy: "System",
                testRunPublicId: notification.TestRunPublicId,
                testSuitePublicId: notification.TestSuitePublicId,
                testSuiteName: notification.TestSuiteName,
                totalCases: notification.TotalCases,
                passedCases: notification.PassedCases,
                failedCases: notification.FailedCases,
                durationMs: notification.DurationMs,
                startedAt: notification.StartedAt,
                completedAt: notification.CompletedAt,
                projectName: project.Name);

            // Events are published one at a time in array order. Each Publish is awaited, so the
            // handlers for one event finish before the next event is sent.
            foreach (var lifecycleEvent in lifecycleEvents)
            {
                await _mediator.Publish(lifecycleEvent, cancellationToken);
            }

            // This is logged only after every publish has completed, and the count is the length
            // of the array from CreateForStatus.
            _logger.LogDebug("Published {Count} lifecycle events for test run {TestRunId}",
                lifecycleEvents.Length, notification.TestRunId);
        }
        catch (Exception ex)
        {
            // The catch also receives an OperationCanceledException raised through the token, so
            // cancellation is logged here rather than propagated.
            _logger.LogError(ex, "Error publishing lifecycle events for test run {TestRunId}", notification.TestRunId);
            // Don't rethrow - this is a best-effort event publication
        }
    }
}
