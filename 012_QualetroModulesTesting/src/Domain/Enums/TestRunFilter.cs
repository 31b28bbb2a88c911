namespace Qualetro.Modules.Testing.Domain.Enums;

/// <summary>
/// Run-history filter: every run in the project, only the caller's own runs,
/// or only runs shared to the caller's team.
/// </summary>
public enum TestRunFilter
{
    /// <summary>
    /// Values are explicit so clients can send them as numbers.
    /// </summary>
    All = 0,
    MyRuns = 1,
    Shared = 2,
}
