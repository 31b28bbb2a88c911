namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// Constants for security action values.
/// </summary>
public static class SecurityActions
{
    /// <summary>
    /// These two lowercase literals are the only outcomes defined here.
    /// </summary>
    public const string Success = "success";
    public const string Failure = "failure";
}
