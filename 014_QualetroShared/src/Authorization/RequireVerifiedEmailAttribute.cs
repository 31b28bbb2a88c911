namespace Qualetro.Shared.Authorization;

/// <summary>
/// Requires an authenticated caller whose email address is verified; alone it needs no
/// organization membership.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class RequireVerifiedEmailAttribute : Attribute { }
