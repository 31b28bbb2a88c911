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
    SchemaValidation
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
