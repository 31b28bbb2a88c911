namespace Qualetro.Modules.Security.Application.Queries.GetFindings;

/// <summary>
/// Severity is first, so an unset value (0) sorts by severity.
/// </summary>
public enum GetFindingsSortBy
{
    /// <summary>Critical->Info. Default.</summary>
    Severity,
    /// <summary>Most recently seen first.</summary>
    LastSeen,
    /// <summary>Oldest first.</summary>
    FirstSeen,
}
