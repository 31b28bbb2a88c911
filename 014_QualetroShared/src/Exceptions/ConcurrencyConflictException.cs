namespace Qualetro.Shared.Exceptions;

/// <summary>
/// Exception thrown when optimistic concurrency check fails.
/// </summary>
public class ConcurrencyConflictException : ConflictException
{
    /// <summary>
    /// Creates a new concurrency conflict exception with version information.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="currentVersion">The current version in the database.</param>
    /// <param name="yourVersion">The version provided by the caller.</param>
    public ConcurrencyConflictException(
        string message,
        string? currentVersion = null,
        string? yourVersion = null)
        : base(message, "CONCURRENCY_CONFLICT")
    {
        // Both versions may be null when the caller did not supply them. The error code is always
        // CONCURRENCY_CONFLICT, and the status is 409 from the base type.
        CurrentVersion = currentVersion;
        YourVersion = yourVersion;
    }

    /// <summary>
    /// Gets the current version in the database.
    /// </summary>
    public string? CurrentVersion { get; }

    /// <summary>
    /// Gets the version provided by the caller.
    /// </summary>
    public string? YourVersion { get; }
}
