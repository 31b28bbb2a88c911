namespace Qualetro.Modules.Testing.Domain.Enums;

/// <summary>
/// Starts at 1 so an unset 0 grants neither level.
/// </summary>
public enum SharedReportAccessLevel
{
    /// <summary>Anyone with the token can view.</summary>
    Public = 1,

    /// <summary>Only authenticated members of the report's team can view.</summary>
    Team = 2
}
