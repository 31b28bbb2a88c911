namespace Qualetro.Shared.Authorization;

/// <summary>
/// Marker for endpoints that require an authenticated user but not organization membership.
/// Used for user-level resources like personal access tokens.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class RequireAuthenticatedUserAttribute : Attribute { }
