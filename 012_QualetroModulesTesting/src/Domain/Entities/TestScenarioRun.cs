/*
 * Tracks one execution of a test scenario with the same lifecycle as a suite run. Create sets
 * Pending, Start sets Running and resets StartedAt, and Complete, MarkAsError or Cancel close the
 * run with a UTC completion time and duration. Step counts are passed in by the caller at
 * completion. Per-step results are appended through the assembly-internal AddStepResult.
 */
using Qualetro.Shared.Abstractions;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Domain.Entities;

public class TestScenarioRun : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestScenarioId { get; private set; }
    public DateTime StartedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public long? DurationMs { get; private set; }
    public ScenarioRunStatus Status { get; private set; }
    public int TotalSteps { get; private set; }
    public int PassedSteps { get; private set; }
    public int FailedSteps { get; private set; }
    public int SkippedSteps { get; private set; }
    public long? EnvironmentId { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public TestScenario TestScenario { get; private set; } = null!;

    private readonly List<ScenarioStepResult> _stepResults = new();
    public IReadOnlyCollection<ScenarioStepResult> StepResults => _stepResults.AsReadOnly();

    private TestScenarioRun() { } // EF Core constructor

    public static TestScenarioRun Create(
        long testScenarioId,
        int totalSteps,
        long? environmentId = null)
    {
        // OrganizationId is not assigned by this factory.
        return new TestScenarioRun
        {
            TestScenarioId = testScenarioId,
            StartedAt = DateTime.UtcNow,
            Status = ScenarioRunStatus.Pending,
            TotalSteps = totalSteps,
            PassedSteps = 0,
            FailedSteps = 0,
            SkippedSteps = 0,
            EnvironmentId = environmentId
        };
    }

    public void Start()
    {
        if (Status != ScenarioRunStatus.Pending)
            throw new InvalidOperationException($"Cannot start scenario run in {Status} status.");

        Status = ScenarioRunStatus.Running;
        StartedAt = DateTime.UtcNow;
    }

    public void Complete(int passedSteps, int failedSteps, int skippedSteps, long? durationMs = null)
    {
        // A Pending run can be completed directly; its computed duration then counts from Create.
        if (Status != ScenarioRunStatus.Running && Status != ScenarioRunStatus.Pending)
            throw new InvalidOperationException($"Cannot complete scenario run in {Status} status.");

        CompletedAt = DateTime.UtcNow;
        DurationMs = durationMs ?? (long)(CompletedAt.Value - StartedAt).TotalMilliseconds;
        PassedSteps = passedSteps;
        FailedSteps = failedSteps;
        SkippedSteps = skippedSteps;
        // Only failedSteps decides the outcome: unlike a suite run there is no Empty state, and
        // skipped steps do not count as failures. Example: passed 0, failed 0, skipped 4 gives
        // Passed; passed 3, failed 1 gives Failed.
        Status = failedSteps == 0 ? ScenarioRunStatus.Passed : ScenarioRunStatus.Failed;
    }

    /// <summary>
    /// Applies in any status, overwriting any earlier completion time and outcome.
    /// </summary>
    public void MarkAsError()
    {
        CompletedAt = DateTime.UtcNow;
        DurationMs = (long)(CompletedAt.Value - StartedAt).TotalMilliseconds;
        Status = ScenarioRunStatus.Error;
    }

    public void Cancel()
    {
        // Error and Cancelled runs can still be cancelled, which resets CompletedAt and
        // DurationMs.
        if (Status == ScenarioRunStatus.Passed || Status == ScenarioRunStatus.Failed)
            throw new InvalidOperationException("Cannot cancel completed scenario run.");

        CompletedAt = DateTime.UtcNow;
        DurationMs = (long)(CompletedAt.Value - StartedAt).TotalMilliseconds;
        Status = ScenarioRunStatus.Cancelled;
    }

    /// <summary>
    /// Results are kept in insertion order, and their count is not compared with TotalSteps.
    /// </summary>
    internal void AddStepResult(ScenarioStepResult result)
    {
        _stepResults.Add(result);
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
