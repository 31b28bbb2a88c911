/*
 * Record carrying one scenario step: its linked test case and suite names, position, enabled flag,
 * condition JSON, step type and optional wait.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record ScenarioStepDto(
    Guid Id,
    Guid? TestCaseId,
    string TestCaseName,
    string TestSuiteName,
    int Order,
    bool IsEnabled,
    string ConditionJson,
    string StepType,
    int? WaitDurationMs,
    DateTime CreatedAt,
    string? RowVersion = null);
