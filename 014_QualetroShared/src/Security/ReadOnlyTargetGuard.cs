namespace Qualetro.Shared.Security;

/// <summary>
/// The API-side read-only gate for protected environments.
/// <para>
/// A protected environment may only be read. Requests from non-safe HTTP methods (POST, PUT,
/// PATCH, DELETE) are blocked, with <see cref="SafeHttpMethods.BlockedErrorCode"/>.
/// </para>
/// <para>
/// The guard is deliberately dependency-free so callers share one definition of
/// "protected" and "safe method".
/// </para>
/// </summary>
public readonly record struct ReadOnlyTargetGuard
{
    /// <summary>
    /// The default struct value has a null name, which is why None is simply default.
    /// </summary>
    private ReadOnlyTargetGuard(string environmentName)
    {
        EnvironmentName = environmentName;
    }

    /// <summary>The protected environment name, or <c>null</c> when nothing is protected.</summary>
    public string? EnvironmentName { get; }

    /// <summary>Guard that protects nothing — every method passes through.</summary>
    public static ReadOnlyTargetGuard None => default;

    /// <summary>Guard protecting the named environment.</summary>
    public static ReadOnlyTargetGuard For(string environmentName) =>
        new(environmentName);

    /// <summary>
    /// Builds a guard from the environment's read-only flag. A <c>false</c> flag always
    /// yields <see cref="None"/>.
    /// </summary>
    public static ReadOnlyTargetGuard ForEnvironment(bool isReadOnly, string environmentName) =>
        isReadOnly ? For(environmentName) : None;

    /// <summary>True when an environment is protected.</summary>
    public bool IsProtected => EnvironmentName is not null;

    /// <summary>
    /// True when a request with <paramref name="method"/> against the protected target must be
    /// rejected. There is no override.
    /// </summary>
    public bool Blocks(string method) =>
        IsProtected && !SafeHttpMethods.IsSafe(method);

    /// <summary>The structured error message for a blocked <paramref name="method"/>.</summary>
    public string BlockedMessage(string method) =>
        SafeHttpMethods.BlockedMessage(method, EnvironmentName ?? "unknown");
}
