using System;

namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// Represents an orphaned monitor.
/// </summary>
/// <param name="MonitorPublicId">The monitor identifier.</param>
/// <param name="MonitorName">The display name of the monitor.</param>
/// <param name="Reason">A human-readable explanation for why the monitor is considered orphaned.</param>
public record OrphanedMonitorDto(
    Guid MonitorPublicId,
    string MonitorName,
    string Reason
);
