using System.Collections.Generic;

namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// Represents the outcome for bulk monitor creation.
/// </summary>
/// <param name="Created">The number of monitors created.</param>
/// <param name="Skipped">The number of monitors skipped (e.g. duplicates).</param>
/// <param name="Monitors">The newly created monitor definitions.</param>
/// <param name="Warnings">Warning messages generated during creation.</param>
public record BulkCreateMonitorsResponse(
    int Created,
    int Skipped,
    IReadOnlyList<MonitorDto> Monitors,
    IReadOnlyList<string> Warnings
);
