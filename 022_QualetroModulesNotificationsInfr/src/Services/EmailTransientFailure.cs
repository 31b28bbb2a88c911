namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Classifies an HTTP status code as a transient failure worth retrying —
/// network errors (status&#160;0), throttling (429), or a 5xx server fault. 4xx
/// business rejections are deterministic and never transient.
/// </summary>
internal static class EmailTransientFailure
{
    /// <summary>
    /// Status 0 stands for a network error with no response; 429 and every code from 500 up count
    /// as transient.
    /// </summary>
    public static bool IsTransient(int statusCode) =>
        statusCode is 0 or 429 || statusCode >= 500;
}
