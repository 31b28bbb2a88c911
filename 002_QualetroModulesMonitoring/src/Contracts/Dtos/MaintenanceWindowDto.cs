namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// A maintenance window with its target given by public ids. Scope is the camelCase scope name
/// ("monitor", "environment", "apiSpec"); only the target fields of that scope are set.
/// </summary>
public record MaintenanceWindowDto(
    Guid Id,
    string Scope,
    Guid? MonitorId,
    Guid? EnvironmentId,
    string? EnvironmentName,
    Guid? ApiSpecId,
    string? ApiSpecName,
    string Title,
    DateTime StartsAt,
    DateTime EndsAt,
    bool IsActive,
    DateTime CreatedAt,
    bool IsRecurring,
    string? CronExpression,
    int? DurationMinutes);
