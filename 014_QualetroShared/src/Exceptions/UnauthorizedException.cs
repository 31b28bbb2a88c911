namespace Qualetro.Shared.Exceptions;

/// <summary>
/// Exception thrown when a user is not authenticated.
/// Maps to HTTP 401 Unauthorized.
/// </summary>
public class UnauthorizedException : QualetroException
{
    /// <summary>
    /// Every constructor uses 401. The parameterless one supplies a generic message.
    /// </summary>
    private const int DefaultStatusCode = 401;
    private const string DefaultCode = "UNAUTHORIZED";

    /// <summary>
    /// Creates a new unauthorized exception with a default message.
    /// </summary>
    public UnauthorizedException()
        : base("Authentication is required to access this resource.", DefaultCode, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new unauthorized exception with a message.
    /// </summary>
    /// <param name="message">The error message describing why authentication failed.</param>
    public UnauthorizedException(string message)
        : base(message, DefaultCode, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new unauthorized exception with a message and custom error code.
    /// </summary>
    /// <param name="message">The error message describing why authentication failed.</param>
    /// <param name="code">The error code.</param>
    public UnauthorizedException(string message, string code)
        : base(message, code, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new unauthorized exception with a message and inner exception.
    /// </summary>
    /// <param name="message">The error message describing why authentication failed.</param>
    /// <param name="innerException">The inner exception.</param>
    public UnauthorizedException(string message, Exception innerException)
        : base(message, DefaultCode, DefaultStatusCode, null, innerException)
    {
    }
}
