using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Tek bir endpoint için per-monitor override'ları taşır.
/// Path-variable şablonda varsa <see cref="PathParameterValues"/> render için
/// kaynak. Override-null alanlar Context'teki varsayılanı kullanır.
/// </summary>
public sealed record MonitorProvisionItem(
    EndpointMonitoringInfoDto Endpoint,
    int? IntervalSecondsOverride = null,
    int? ExpectedStatusCodeOverride = null,
    string? NameOverride = null,
    Dictionary<string, string>? PathParameterValues = null);
