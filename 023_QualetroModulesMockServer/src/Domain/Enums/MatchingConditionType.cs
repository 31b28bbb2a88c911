namespace Qualetro.Modules.MockServer.Domain.Enums;

public enum MatchingConditionType
{
    /// <summary>
    /// Exact is zero, the default when no condition type is set.
    /// </summary>
    Exact    = 0, // full string equality
    Wildcard = 1, // glob pattern: * matches any chars, ? matches one char
    Regex    = 2, // .NET regex
}
