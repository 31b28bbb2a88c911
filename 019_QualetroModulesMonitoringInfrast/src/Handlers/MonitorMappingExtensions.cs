/*
 * Maps monitoring domain entities to their contract DTOs. Entities hold only internal ids for the
 * related environment, endpoint and spec version, so the caller passes in the public ids and
 * display names, which default to null. Enum values are sent as names converted with
 * JsonNamingPolicy.CamelCase; for example, a member named FooBar would be sent as fooBar. The
 * detail mapping repeats the list mapping's fields in the same order and adds recent checks and
 * names.
 */
using System.Text.Json;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

internal static class MonitorMappingExtensions
{
    /// <summary>
    /// When the caller has not resolved a related entity, its public id stays null, and
    /// isEndpointOrphaned is false unless set. SchemaValidationMode and CurrentStatus are sent as
    /// camelCase strings, not numbers.
    /// </summary>
    public static MonitorDto ToDto(this Monitor monitor, Guid? environmentPublicId = null, Guid? endpointPublicId = null, Guid? specVersionPublicId = null, bool isEndpointOrphaned = false) =>
        new(
            monitor.PublicId,
            monitor.Name,
            monitor.TargetUrl,
            monitor.HttpMethod,
            monitor.Headers,
            monitor.RequestBody,
            monitor.IntervalSeconds,
            monitor.TimeoutSeconds,
            monitor.IsEnabled,
            environmentPublicId,
            endpointPublicId,
            specVersionPublicId,
            monitor.ExpectedStatusCode,
            monitor.Region,
            JsonNamingPolicy.CamelCase.ConvertName(monitor.SchemaValidationMode.ToString()),
            monitor.LastCheckAt,
            JsonNamingPolicy.CamelCase.ConvertName(monitor.CurrentStatus.ToString()),
            monitor.ConsecutiveFailures,
            monitor.CreatedAt,
            monitor.ModifiedAt,
            isEndpointOrphaned);

    /// <summary>
    /// A null recentChecks becomes an empty array, so the detail DTO never carries a null list. The
    /// environment, spec and version names are only filled when the caller supplies them.
    /// </summary>
    public static MonitorDetailDto ToDetailDto(this Monitor monitor, IReadOnlyList<MonitorCheckDto>? recentChecks = null, Guid? environmentPublicId = null, Guid? endpointPublicId = null, Guid? specVersionPublicId = null, bool isEndpointOrphaned = false, string? environmentName = null, string? specName = null, string? specVersionLabel = null) =>
        new(
            monitor.PublicId,
            monitor.Name,
            monitor.TargetUrl,
            monitor.HttpMethod,
            monitor.Headers,
            monitor.RequestBody,
            monitor.IntervalSeconds,
            monitor.TimeoutSeconds,
            monitor.IsEnabled,
            environmentPublicId,
            endpointPublicId,
            specVersionPublicId,
            monitor.ExpectedStatusCode,
            monitor.Region,
            JsonNamingPolicy.CamelCase.ConvertName(monitor.SchemaValidationMode.ToString()),
            monitor.LastCheckAt,
            JsonNamingPolicy.CamelCase.ConvertName(monitor.CurrentStatus.ToString()),
            monitor.ConsecutiveFailures,
            recentChecks ?? Array.Empty<MonitorCheckDto>(),
            monitor.CreatedAt,
            monitor.ModifiedAt,
            isEndpointOrphaned,
            environmentName,
            specName,
            specVersionLabel);

    /// <summary>
    /// Copies a check's result together with its per-phase timings (DNS, connect, TLS, first byte,
    /// download), the response body hash and the schema validation outcome, with no conversion.
    /// </summary>
    public static MonitorCheckDto ToCheckDto(this MonitorCheck check) =>
        new(check.PublicId, check.ExecutedAt, check.StatusCode, check.IsSuccess, check.ErrorMessage, check.ResponseTimeMs, check.DnsMs, check.ConnectMs, check.TlsMs, check.FirstByteMs, check.DownloadMs, check.ResponseBodyHash, check.SchemaValidationPassed, check.SchemaDriftCount);

    /// <summary>
    /// The alert entity holds only the monitor's internal id, so its public id comes from the
    /// caller. AlertType and State are sent as camelCase names.
    /// </summary>
    public static MonitorAlertDto ToDto(this MonitorAlert alert, Guid monitorPublicId) =>
        new(alert.PublicId, monitorPublicId,
            JsonNamingPolicy.CamelCase.ConvertName(alert.AlertType.ToString()),
            alert.ConditionJson, alert.IsEnabled, alert.CooldownMinutes,
            JsonNamingPolicy.CamelCase.ConvertName(alert.State.ToString()),
            alert.LastTriggeredAt, alert.LastResolvedAt);
}
