namespace Qualetro.Shared.Exceptions;

/// <summary>
/// Exception thrown when a resource conflict occurs (e.g., duplicate username).
/// Maps to HTTP 409 Conflict.
/// </summary>
public class ConflictException : QualetroException
{
    /// <summary>
    /// Every constructor pins this status, and only the code can vary. This makes 409 fixed for the
    /// type and all its subclasses.
    /// </summary>
    private const int DefaultStatusCode = 409;
    private const string DefaultCode = "CONFLICT";

    /// <summary>
    /// Creates a new conflict exception with a message.
    /// </summary>
    /// <param name="message">The error message describing the conflict.</param>
    public ConflictException(string message)
        : base(message, DefaultCode, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new conflict exception with a message and custom error code.
    /// </summary>
    /// <param name="message">The error message describing the conflict.</param>
    /// <param name="code">The error code.</param>
    public ConflictException(string message, string code)
        : base(message, code, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new conflict exception with a message and inner exception.
    /// </summary>
    /// <param name="message">The error message describing the conflict.</param>
    /// <param name="innerException">The inner exception.</param>
    public ConflictException(string message, Exception innerException)
        : base(message, DefaultCode, DefaultStatusCode, null, innerException)
    {
    }
}
