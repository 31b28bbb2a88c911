/*
 * Integration event that carries a finished test run's ids, suite, project, status, case counts,
 * duration and timestamps.
 */
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Testing.Domain.Events;

/// <summary>
/// Each positional parameter becomes an init-only property, and DurationMs may be null.
/// </summary>
public record TestRunCompletedEvent(
    long TestRunId,
    Guid TestRunPublicId,
    long TestSuiteId,
    Guid TestSuitePublicId,
    string TestSuiteName,
    long ProjectId,
    TestRunStatus Status,
    int TotalCases,
    int PassedCases,
    int FailedCases,
    long? DurationMs,
    DateTime StartedAt,
    DateTime CompletedAt) : IntegrationEvent;
