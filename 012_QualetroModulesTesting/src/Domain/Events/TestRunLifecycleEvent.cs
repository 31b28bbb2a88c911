using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Testing.Domain.Events;

/// <summary>
/// Lifecycle event raised when a test run finishes: "test_run.completed" for every finished run,
/// plus "test_run.passed", "test_run.failed" or "test_run.error" for those outcomes.
/// </summary>
public record TestRunLifecycleEvent : LifecycleEvent
{
    /// <summary>
    /// Set only through the constructor, so a <c>with</c> copy keeps the same type.
    /// </summary>
    public override string LifecycleEventType { get; }

    public TestRunLifecycleEvent(string lifecycleEventType) : base() => LifecycleEventType = lifecycleEventType;

    public Guid ProjectPublicId { get; init; }
    public string? ProjectName { get; init; }
    public long TestSuiteId { get; init; }
    public Guid TestSuitePublicId { get; init; }
    public string TestSuiteName { get; init; } = default!;
    public Guid TestRunPublicId { get; init; }
    public TestRunStatus Status { get; init; }
    public int TotalCases { get; init; }
    public int PassedCases { get; init; }
    public int FailedCases { get; init; }
    public long? DurationMs { get; init; }
    public DateTime StartedAt { get; init; }
    public DateTime CompletedAt { get; init; }

    /// <summary>
    /// Builds the events for a finished run: "test_run.completed" first, then the outcome event for
    /// Passed, Failed or Error (a cancelled or empty run gets only the first). The run is announced
    /// with <paramref name="triggeredBy"/> as its actor name and no actor user.
    /// </summary>
    public static TestRunLifecycleEvent[] CreateForStatus(
        TestRunStatus status,
        long organizationId,
        long projectId,
        Guid projectPublicId,
        long testSuiteId,
        string triggeredBy,
        Guid testRunPublicId,
        Guid testSuitePublicId,
        string testSuiteName,
        int totalCases,
        int passedCases,
        int failedCases,
        long? durationMs,
        DateTime startedAt,
        DateTime completedAt,
        string? projectName = null)
    {
        TestRunLifecycleEvent Create(string type) => new(type)
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = 0,
            ActorUserName = triggeredBy,
            RelatedEntityId = testRunPublicId,
            RelatedEntityType = "TestRun",
            ProjectPublicId = projectPublicId,
            ProjectName = projectName,
            TestSuiteId = testSuiteId,
            TestSuitePublicId = testSuitePublicId,
            TestSuiteName = testSuiteName,
            TestRunPublicId = testRunPublicId,
            Status = status,
            TotalCases = totalCases,
            PassedCases = passedCases,
            FailedCases = failedCases,
            DurationMs = durationMs,
            StartedAt = startedAt,
            CompletedAt = completedAt,
        };

        var outcome = status switch
        {
            TestRunStatus.Passed => LifecycleEventTypes.TestRunPassed,
            TestRunStatus.Failed => LifecycleEventTypes.TestRunFailed,
            TestRunStatus.Error => LifecycleEventTypes.TestRunError,
            _ => null
        };

        return outcome is null
            ? [Create(LifecycleEventTypes.TestRunCompleted)]
            : [Create(LifecycleEventTypes.TestRunCompleted), Create(outcome)];
    }
}
