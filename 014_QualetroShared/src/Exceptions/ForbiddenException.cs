namespace Qualetro.Shared.Exceptions;

/// <summary>
/// Exception thrown when a user attempts to access a resource they don't have permission for.
/// Maps to HTTP 403 Forbidden.
/// </summary>
public class ForbiddenException : QualetroException
{
    /// <summary>
    /// Every constructor uses this status, so a forbidden error is always reported as 403 whatever
    /// code a caller supplies.
    /// </summary>
    private const int DefaultStatusCode = 403;
    private const string DefaultCode = "FORBIDDEN";

    /// <summary>
    /// Creates a new forbidden exception with a message.
    /// </summary>
    /// <param name="message">The error message describing why access is forbidden.</param>
    public ForbiddenException(string message)
        : base(message, DefaultCode, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new forbidden exception with a message and custom error code.
    /// </summary>
    /// <param name="message">The error message describing why access is forbidden.</param>
    /// <param name="code">The error code.</param>
    public ForbiddenException(string message, string code)
        : base(message, code, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new forbidden exception with a message and inner exception.
    /// </summary>
    /// <param name="message">The error message describing why access is forbidden.</param>
    /// <param name="innerException">The inner exception.</param>
    public ForbiddenException(string message, Exception innerException)
        : base(message, DefaultCode, DefaultStatusCode, null, innerException)
    {
    }
}
