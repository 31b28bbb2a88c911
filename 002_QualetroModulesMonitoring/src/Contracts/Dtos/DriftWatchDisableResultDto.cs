namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// Represents the outcome of disabling generated drift watch monitors.
/// </summary>
/// <param name="MonitorsUpdated">Number of generated drift monitors updated.</param>
public record DriftWatchDisableResultDto(int MonitorsUpdated);
