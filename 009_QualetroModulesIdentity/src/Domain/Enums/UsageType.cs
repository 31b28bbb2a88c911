namespace Qualetro.Modules.Identity.Domain.Enums;

/// <summary>Indicates whether an organization is for personal or business use.</summary>
public enum UsageType
{
    /// <summary>
    /// Personal is 0, so an unset usage type reads as Personal.
    /// </summary>
    Personal = 0,
    Business = 1
}
