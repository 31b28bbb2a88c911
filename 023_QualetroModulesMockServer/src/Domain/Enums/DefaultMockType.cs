namespace Qualetro.Modules.MockServer.Domain.Enums;

/// <summary>
/// Per-rule preference for how the runtime should source the response body.
/// </summary>
public enum DefaultMockType
{
    /// <summary>
    /// Numbers are explicit, so reordering members never changes the value each one holds.
    /// </summary>
    SmartMockFirst        = 0,
    ResponseExampleFirst  = 1,
}
