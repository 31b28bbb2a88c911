namespace Qualetro.Modules.Security.Domain.Enums;

/// <summary>
/// Lifecycle of a persisted security finding.
/// </summary>
public enum FindingStatus
{
    /// <summary>
    /// Open is value 0, so an unset status reads as Open.
    /// </summary>
    Open,
    InProgress,
    Fixed,
    FalsePositive,
    AcceptedRisk,
    Duplicate,
}
