namespace Qualetro.Shared.Exceptions;

/// <summary>
/// Exception thrown when a requested resource cannot be found.
/// Maps to HTTP 404 Not Found.
/// </summary>
public class NotFoundException : QualetroException
{
    /// <summary>
    /// All constructors use 404. Only the message and the code vary.
    /// </summary>
    private const int DefaultStatusCode = 404;
    /// <summary>
    /// The (string, object) constructor formats the id through string interpolation. For example,
    /// ("User", 42) gives "User with id '42' was not found."
    /// </summary>
    private const string DefaultCode = "NOT_FOUND";

    /// <summary>
    /// Creates a new not found exception with a message.
    /// </summary>
    /// <param name="message">The error message describing what was not found.</param>
    public NotFoundException(string message)
        : base(message, DefaultCode, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new not found exception with a message and custom error code.
    /// </summary>
    /// <param name="message">The error message describing what was not found.</param>
    /// <param name="code">The error code.</param>
    public NotFoundException(string message, string code)
        : base(message, code, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new not found exception with resource type and ID.
    /// </summary>
    /// <param name="resourceType">The type of resource (e.g., "User", "Cathedral").</param>
    /// <param name="id">The ID of the resource that was not found.</param>
    public NotFoundException(string resourceType, object id)
        : base($"{resourceType} with id '{id}' was not found.", DefaultCode, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new not found exception with a message and inner exception.
    /// </summary>
    /// <param name="message">The error message describing what was not found.</param>
    /// <param name="innerException">The inner exception.</param>
    public NotFoundException(string message, Exception innerException)
        : base(message, DefaultCode, DefaultStatusCode, null, innerException)
    {
    }
}
