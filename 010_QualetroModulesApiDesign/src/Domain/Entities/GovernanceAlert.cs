/*
 * Records one governance issue raised against a specification, with its type, severity and
 * message. An alert starts unresolved. Resolve stamps the time and the resolving user, and
 * IsResolved is derived from that timestamp.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Alert for governance rule violations and API quality issues
/// </summary>
public class GovernanceAlert : AuditableEntity, ITenantEntity
{
    public GovernanceAlertType AlertType { get; private set; }
    public AlertSeverity Severity { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long OrganizationId { get; private set; }
    public string Message { get; private set; } = null!;
    public DateTime? ResolvedAt { get; private set; }
    public long? ResolvedBy { get; private set; }

    public bool IsResolved => ResolvedAt.HasValue;

    private GovernanceAlert() { }

    public static GovernanceAlert Create(
        GovernanceAlertType alertType,
        AlertSeverity severity,
        long apiSpecificationId,
        long organizationId,
        string message)
    {
        return new GovernanceAlert
        {
            AlertType = alertType,
            Severity = severity,
            ApiSpecificationId = apiSpecificationId,
            OrganizationId = organizationId,
            Message = message
        };
    }

    /// <summary>
    /// Calling Resolve again overwrites both values with the new time and user. No method sets an
    /// alert back to unresolved.
    /// </summary>
    public void Resolve(long resolvedBy)
    {
        ResolvedAt = DateTime.UtcNow;
        ResolvedBy = resolvedBy;
    }
}
