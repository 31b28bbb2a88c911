namespace Qualetro.Shared.Enums;

/// <summary>
/// Who may read a documentation version or organization document. Stored as its name.
/// </summary>
public enum DocVisibility
{
    /// <summary>Members of the organization only ("internal" in the MCP portal tools).</summary>
    Private = 0,

    /// <summary>Anyone, through the public docs portal.</summary>
    Public = 1,

    /// <summary>Shown both internally and publicly (organization documents).</summary>
    Both = 2,
}
