/*
 * Holds a monitor's request settings, its latest check state and its timestamps in one immutable
 * positional record, which compares by value across all its properties.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// IsEndpointOrphaned defaults to false when a caller leaves it out.
/// </summary>
public record MonitorDto(
    Guid Id,
    string Name,
    string TargetUrl,
    string HttpMethod,
    string Headers,
    string RequestBody,
    int IntervalSeconds,
    int TimeoutSeconds,
    bool IsEnabled,
    Guid? EnvironmentId,
    Guid? EndpointId,
    Guid? SpecVersionId,
    int ExpectedStatusCode,
    string Region,
    string SchemaValidationMode,
    DateTime? LastCheckAt,
    string CurrentStatus,
    int ConsecutiveFailures,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    bool IsEndpointOrphaned = false);
