namespace Qualetro.Modules.Security.Domain.Enums;

/// <summary>
/// Normalized finding severity.
/// </summary>
public enum Severity
{
    /// <summary>
    /// Ascending order: Info is 0 and Critical is 4, so higher values are more severe.
    /// </summary>
    Info,
    Low,
    Medium,
    High,
    Critical,
}
