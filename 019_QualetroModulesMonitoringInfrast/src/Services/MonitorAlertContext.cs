using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Resolved display fields for a monitor at alert time.
/// </summary>
public record MonitorAlertContext(string? ProjectName, string? EnvironmentName)
{
    /// <summary>
    /// Shared instance with both names null, returned when resolution fails.
    /// </summary>
    public static readonly MonitorAlertContext Empty = new(null, null);
}
