namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// Thrown when the Auth0 Management API returns a non-success response. Surfaces the HTTP
/// status code so callers can branch on transient vs. permanent failures.
/// </summary>
public class Auth0ManagementException : Exception
{
    /// <summary>
    /// Null when the failure carries no HTTP response, so callers must not assume a status code
    /// exists.
    /// </summary>
    public int? StatusCode { get; }

    public Auth0ManagementException(string message, int? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        // Status is optional and defaults to null.
        StatusCode = statusCode;
    }
}
