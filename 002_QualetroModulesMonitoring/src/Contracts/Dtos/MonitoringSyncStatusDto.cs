using System.Collections.Generic;

namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// Represents the overall synchronization and coverage status of monitors for an API.
/// </summary>
/// <param name="TotalEndpoints">The total number of endpoints defined in the current spec version.</param>
/// <param name="MonitoredEndpoints">The number of endpoints currently covered by create monitors.</param>
/// <param name="CoveragePercent">The percentage of endpoints monitored.</param>
/// <param name="MissingEndpoints">The endpoints defined in the spec that do not have monitors.</param>
/// <param name="OrphanedMonitors">Monitors that no longer map accurately to the current spec version endpoints.</param>
/// <param name="DriftWatchActiveCount">The number of generated monitors with drift alerting enabled.</param>
/// <param name="DriftAlertSharpness">The configured drift alert sharpness for the organization.</param>
public record MonitoringSyncStatusDto(
    int TotalEndpoints,
    int MonitoredEndpoints,
    double CoveragePercent,
    IReadOnlyList<SpecEndpointForMonitoringDto> MissingEndpoints,
    IReadOnlyList<OrphanedMonitorDto> OrphanedMonitors,
    int DriftWatchActiveCount = 0,
    string DriftAlertSharpness = "error"
);
