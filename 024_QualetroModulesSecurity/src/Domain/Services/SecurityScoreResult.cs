namespace Qualetro.Modules.Security.Domain.Services;

/// <summary>
/// Result of the security score calculation containing the score and severity breakdown.
/// </summary>
public record SecurityScoreResult(
    int Score,
    int CriticalCount,
    int HighCount,
    int MediumCount,
    int LowCount,
    int InfoCount,
    bool HasBeenScanned,
    DateTime CalculatedAt);
