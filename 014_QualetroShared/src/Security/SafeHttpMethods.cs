namespace Qualetro.Shared.Security;

/// <summary>
/// The read-only HTTP method contract for protected targets.
/// GET / HEAD / OPTIONS are the only methods a protected target accepts.
/// </summary>
public static class SafeHttpMethods
{
    /// <summary>
    /// Stable error code for a mutating request against a target whose
    /// <c>IsReadOnly</c> flag is set.
    /// </summary>
    public const string BlockedErrorCode = "ENVIRONMENT_READ_ONLY";

    /// <summary>The explicit safe-method allowlist. Everything else is rejected at read-only targets.</summary>
    public static readonly IReadOnlySet<string> Safe = new HashSet<string>(
        ["GET", "HEAD", "OPTIONS"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="method"/> is one of GET, HEAD, OPTIONS (case-insensitive).</summary>
    public static bool IsSafe(string method) =>
        !string.IsNullOrWhiteSpace(method) && Safe.Contains(method.Trim());

    /// <summary>
    /// User-facing message: name the environment, say it is read-only, and list the accepted
    /// methods so the failure is self-explanatory.
    /// </summary>
    public static string BlockedMessage(string method, string environmentName) =>
        $"{(string.IsNullOrWhiteSpace(method) ? "This request" : method.Trim().ToUpperInvariant())} " +
        $"is not allowed against the read-only environment \"{environmentName}\". " +
        "Only GET, HEAD and OPTIONS may be sent there.";
}
