namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Selects which part of the response an assertion checks.
/// </summary>
public enum AssertionType
{
    Status,
    Body,
    Header,
    Latency,
    JsonPath,
    SchemaValidation,
    /// <summary>Response body matches the schema of the linked endpoint's response.</summary>
    ResponseSchemaMatch,
    /// <summary>Response (status and body) matches the linked endpoint's contract.</summary>
    ResponseMatchesContract
}

/// <summary>
/// Comparison operators; ordering ones apply to numeric targets such as latency or status.
/// </summary>
public enum AssertionOperator
{
    Equals,
    NotEquals,
    Contains,
    NotContains,
    Regex,
    Exists,
    LessThan,
    GreaterThan,
    LessThanOrEqual,
    GreaterThanOrEqual
}
