/*
 * Immutable record for one monitor entry; its status is a plain string and its last check time may
 * be null.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record MonitorTreeItemDto(
    Guid Id,
    string Name,
    string TargetUrl,
    string HttpMethod,
    string CurrentStatus,
    bool IsEnabled,
    bool IsInMaintenance,
    DateTime? LastCheckAt);
