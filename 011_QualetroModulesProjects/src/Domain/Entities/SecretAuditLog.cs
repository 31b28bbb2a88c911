using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Projects.Domain.Entities;

/// <summary>
/// One access to or change of a secret variable. ProjectId is null for organization variables;
/// the value itself is never recorded, only its key.
/// </summary>
public class SecretAuditLog : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long? ProjectId { get; private set; }
    public long UserId { get; private set; }
    public DateTime Timestamp { get; private set; }
    public SecretAuditAction Action { get; private set; }
    public VariableScope Scope { get; private set; }
    public string VariableKey { get; private set; } = null!;
    public string? IpAddress { get; private set; }

    private SecretAuditLog() { }

    /// <summary>
    /// Timestamp is taken in UTC when the entry is created.
    /// </summary>
    public static SecretAuditLog Create(
        long userId,
        long organizationId,
        long? projectId,
        SecretAuditAction action,
        string variableKey,
        VariableScope scope,
        string? ipAddress = null)
    {
        return new SecretAuditLog
        {
            UserId = userId,
            OrganizationId = organizationId,
            ProjectId = projectId,
            Action = action,
            VariableKey = variableKey,
            Scope = scope,
            IpAddress = ipAddress,
            Timestamp = DateTime.UtcNow
        };
    }
}
