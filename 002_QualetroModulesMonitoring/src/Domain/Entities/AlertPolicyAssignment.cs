/*
 * Links one alert policy to exactly one target: a monitor, an API spec or an environment. Each
 * factory records the kind of target in Scope and fills only the matching id, leaving the other
 * two ids null. Deletion is soft: Delete sets flags and leaves the row in place. Only the API-spec
 * and environment factories check their target id.
 */
using Qualetro.Shared.Abstractions;
using Qualetro.Modules.Monitoring.Domain.Enums;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

public class AlertPolicyAssignment : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long AlertPolicyId { get; private set; }
    /// <summary>
    /// Tells a reader which of MonitorId, EnvironmentId or ApiSpecId is set. Each factory sets one
    /// id, and the other two stay null.
    /// </summary>
    public AlertPolicyScope Scope { get; private set; }
    public long? MonitorId { get; private set; }
    public long? EnvironmentId { get; private set; }
    public long? ApiSpecId { get; private set; }
    /// <summary>
    /// No factory sets this reference, only AlertPolicyId. On a new instance it is therefore null,
    /// even though the type is non-nullable.
    /// </summary>
    public AlertPolicy Policy { get; private set; } = default!;
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private AlertPolicyAssignment() { }

    /// <summary>
    /// Unlike the other two factories, this one accepts any monitorId, including zero or a negative
    /// value.
    /// </summary>
    public static AlertPolicyAssignment CreateForMonitor(long organizationId, long alertPolicyId, long monitorId)
    {
        return new AlertPolicyAssignment
        {
            OrganizationId = organizationId,
            AlertPolicyId = alertPolicyId,
            Scope = AlertPolicyScope.Monitor,
            MonitorId = monitorId
        };
    }

    public static AlertPolicyAssignment CreateForApiSpec(long organizationId, long alertPolicyId, long apiSpecId)
    {
        // For example, an apiSpecId of 0 throws ArgumentException, while 1 passes. The check runs
        // before the object is built.
        if (apiSpecId <= 0) throw new ArgumentException("ApiSpecId must be positive.", nameof(apiSpecId));
        return new AlertPolicyAssignment
        {
            OrganizationId = organizationId,
            AlertPolicyId = alertPolicyId,
            Scope = AlertPolicyScope.ApiSpec,
            ApiSpecId = apiSpecId
        };
    }

    public static AlertPolicyAssignment CreateForEnvironment(long organizationId, long alertPolicyId, long environmentId)
    {
        // Uses the same positive-id rule as CreateForApiSpec. An environmentId of 0 or below
        // throws before anything is created.
        if (environmentId <= 0) throw new ArgumentException("EnvironmentId must be positive.", nameof(environmentId));
        return new AlertPolicyAssignment
        {
            OrganizationId = organizationId,
            AlertPolicyId = alertPolicyId,
            Scope = AlertPolicyScope.Environment,
            EnvironmentId = environmentId
        };
    }

    /// <summary>
    /// Nothing is checked first. Calling it again refreshes DeletedAt and replaces DeletedBy,
    /// including with null.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
