/*
 * Immutable records that carry a monitor's settings, current state and recent checks, and a list
 * result that pairs its items with a separate count.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// The last four parameters have defaults, so callers can omit them; the orphan flag then reads
/// false and the names null.
/// </summary>
public record MonitorDetailDto(
    Guid Id,
    string Name,
    string TargetUrl,
    string HttpMethod,
    string? Headers,
    string? RequestBody,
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
    IReadOnlyList<MonitorCheckDto> RecentChecks,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    bool IsEndpointOrphaned = false,
    string? EnvironmentName = null,
    string? SpecName = null,
    string? SpecVersionLabel = null
);

/// <summary>
/// TotalCount is set independently of Items, so it need not equal Items.Count.
/// </summary>
public record MonitorListDto(IReadOnlyList<MonitorDto> Items, int TotalCount);
