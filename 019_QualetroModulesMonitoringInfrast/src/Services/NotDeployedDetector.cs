using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Classifies a spec-sourced check outcome as "endpoint not deployed yet" rather
/// than a failure.
///
/// When a spec-sourced monitor's target returns 404 and the monitor doesn't
/// explicitly declare 404 as expected, the endpoint is treated as not deployed.
/// Transport errors (connection refused, DNS, timeout) mean the host isn't
/// reachable at all, which also indicates "not deployed" rather than a broken
/// implementation.
///
/// Non-spec-sourced monitors keep normal failure semantics.
/// </summary>
public static class NotDeployedDetector
{
    /// <summary>
    /// A non-empty transport error takes precedence over any status code that was passed.
    /// </summary>
    public static bool IsNotDeployed(Monitor monitor, int? statusCode, string? transportError)
    {
        // Only spec-sourced monitors participate in the WaitingForDeployment
        // lifecycle — hand-typed checks keep standard failure semantics.
        if (monitor.EndpointId is null)
            return false;

        // No HTTP response at all (unreachable host, DNS, refused, timeout):
        // nothing is deployed there.
        if (!string.IsNullOrEmpty(transportError))
            return true;

        // A monitor that expects 404 treats 404 as success, so it is never reported as not
        // deployed.
        return statusCode == 404 && monitor.ExpectedStatusCode != 404;
    }

    /// <summary>Whether this monitor is in the WaitingForDeployment state.</summary>
    public static bool IsWaiting(Monitor monitor) =>
        monitor.CurrentStatus == MonitorStatus.WaitingForDeployment;
}
