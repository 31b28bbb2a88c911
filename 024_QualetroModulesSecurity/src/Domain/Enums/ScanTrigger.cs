namespace Qualetro.Modules.Security.Domain.Enums;

/// <summary>
/// What initiated a scan execution record.
/// </summary>
public enum ScanTrigger
{
    /// <summary>
    /// Manual is value 0, so an unset trigger reads as Manual.
    /// </summary>
    Manual,
    Scheduled,
    Api,
    CiCd,
}
