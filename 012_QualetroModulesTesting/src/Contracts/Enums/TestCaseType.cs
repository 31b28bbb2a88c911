namespace Qualetro.Modules.Testing.Contracts.Enums;

/// <summary>
/// Kind of test case an executed step (<see cref="Dtos.StepExecutionResultDto"/>) came from. No
/// caller distinguishes kinds yet, so no members are defined.
/// </summary>
public enum TestCaseType
{
}
