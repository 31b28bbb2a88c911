namespace Qualetro.Modules.MockServer.Domain.Enums;

/// <summary>
/// Where a mock rule's response body comes from. Stored as int.
/// </summary>
public enum ResponseBodyMode
{
    /// <summary>
    /// One of the concrete examples stored on the rule.
    /// </summary>
    Static = 0,

    /// <summary>
    /// Body is produced dynamically at request time.
    /// </summary>
    Dynamic = 1,

    /// <summary>
    /// Body is sourced from a named fixture.
    /// </summary>
    FixtureReference = 2,

    /// <summary>
    /// Response is synthesized at request time from the rule's shape.
    /// </summary>
    SmartMock = 3,
}
