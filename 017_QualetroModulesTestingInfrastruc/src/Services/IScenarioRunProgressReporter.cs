namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Reports live progress for an in-flight individual scenario execution, keyed
/// by the short client-visible runId generated at the start of
/// <see cref="IApiScenarioExecutionService"/>.
/// </summary>
public interface IScenarioRunProgressReporter
{
    /// <summary>
    /// The step index is zero- or one-based to match the UI's step numbering.
    /// </summary>
    Task ReportStepStartedAsync(
        string runId,
        Guid stepId,
        int stepIndex,
        int totalSteps,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Skipped and pending are separate flags from passed. completedCount counts finished steps,
    /// including skipped ones.
    /// </summary>
    Task ReportStepCompletedAsync(
        string runId,
        Guid stepId,
        bool passed,
        bool wasSkipped,
        bool isPending,
        int statusCode,
        long elapsedMs,
        int completedCount,
        int totalSteps,
        CancellationToken cancellationToken = default);
}
