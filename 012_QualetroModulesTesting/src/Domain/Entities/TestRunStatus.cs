namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Pending and Running are in progress; all other values are terminal.
/// </summary>
public enum TestRunStatus
{
    Pending,
    Running,
    Passed,
    Failed,
    Error,
    Cancelled,
    /// <summary>Run finished with zero test cases.</summary>
    Empty
}
