namespace Qualetro.Modules.MockServer.Domain.Enums;

/// <summary>
/// Render format for timestamps.
/// </summary>
public enum TimeFormat
{
    Iso8601        = 0, // 2026-04-16T08:05:00.0000000Z
    UnixTimestamp  = 1, // 1776326700
    Rfc2822        = 2, // Thu, 16 Apr 2026 08:05:00 GMT
    /// <summary>
    /// Custom is the only member whose output depends on a caller-supplied format string.
    /// </summary>
    Custom         = 3, // Caller supplies .NET format string
}
