namespace Qualetro.Shared.Telemetry;

/// <summary>
/// Optional sink that forwards security audit events (SSO and SCIM) to telemetry.
/// </summary>
public interface ISecurityAuditTelemetry
{
    void TrackAuditEvent(string eventType, string action, IReadOnlyDictionary<string, string> properties);
}
