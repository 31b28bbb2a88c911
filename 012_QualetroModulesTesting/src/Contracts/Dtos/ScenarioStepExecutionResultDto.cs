using System;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Represents the execution result of a single scenario step.
/// </summary>
public record ScenarioStepExecutionResultDto(
    Guid StepId,
    Guid? TestCaseId,
    string TestCaseName,
    int Order,
    bool WasSkipped,
    string SkipReason,
    TestCaseExecutionResultDto ExecutionResult,
    string StepType = "TestCase",
    int? WaitDurationMs = null);
