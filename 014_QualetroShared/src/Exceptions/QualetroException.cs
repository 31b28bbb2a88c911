namespace Qualetro.Shared.Exceptions;

/// <summary>
/// Base class for all Qualetro application exceptions.
/// Provides a consistent structure for error handling across the application.
/// </summary>
public abstract class QualetroException : Exception
{
    /// <summary>
    /// Gets a machine-readable error code that identifies the type of error.
    /// This code is used for programmatic error handling and localization.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Gets the HTTP status code to return to the client.
    /// </summary>
    public int StatusCode { get; }

    /// <summary>
    /// Gets additional extensions to include in the problem details response.
    /// </summary>
    public IDictionary<string, object>? Extensions { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="QualetroException"/> class.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="code">The machine-readable error code.</param>
    /// <param name="statusCode">The HTTP status code.</param>
    /// <param name="extensions">Optional extensions to include in the problem details.</param>
    /// <param name="innerException">The inner exception, if any.</param>
    protected QualetroException(
        string message,
        string code,
        int statusCode,
        IDictionary<string, object>? extensions = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        // The code, status and extensions are fixed at construction and exposed read-only.
        // Subclasses choose them through this single constructor.
        Code = code;
        StatusCode = statusCode;
        // This may be null when a subclass supplies no extensions. Consumers must handle a missing
        // dictionary, not just an empty one.
        Extensions = extensions;
    }
}
