using System;
using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// Service for recording security audit events.
/// </summary>
public interface ISecurityAuditService
{
    /// <summary>
    /// Logs a generic security audit event.
    /// </summary>
    Task LogAsync(
        string eventType,
        string action,
        string actor,
        string? actorEmail = null,
        string? actorIpAddress = null,
        string? userAgent = null,
        long? organizationId = null,
        long? targetUserId = null,
        string? targetEntityType = null,
        string? targetEntityId = null,
        string? details = null,
        string? failureReason = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs an authentication success event.
    /// </summary>
    Task LogAuthSuccessAsync(string userId, string email, string ipAddress, string userAgent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs an authentication failure event.
    /// </summary>
    Task LogAuthFailureAsync(string attemptedEmail, string ipAddress, string userAgent, string failureReason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs API key creation.
    /// </summary>
    Task LogApiKeyCreatedAsync(long userId, string email, long organizationId, Guid apiKeyPublicId, string apiKeyName, string ipAddress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs API key revocation.
    /// </summary>
    Task LogApiKeyRevokedAsync(long userId, string email, long organizationId, Guid apiKeyPublicId, string ipAddress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs API key usage.
    /// </summary>
    Task LogApiKeyUsedAsync(Guid apiKeyPublicId, long organizationId, string ipAddress, bool success, string? failureReason = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs a role change for an organization member.
    /// </summary>
    Task LogUserRoleChangedAsync(long actorUserId, string actorEmail, long organizationId, long targetUserId, string oldRole, string newRole, string ipAddress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs a user invitation being sent.
    /// </summary>
    Task LogUserInvitedAsync(long actorUserId, string actorEmail, long organizationId, string invitedEmail, string role, string ipAddress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs removal of a user from an organization.
    /// </summary>
    Task LogUserRemovedAsync(long actorUserId, string actorEmail, long organizationId, long removedUserId, string ipAddress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs a data export event.
    /// </summary>
    Task LogDataExportAsync(long userId, string email, long organizationId, string exportType, string targetEntityType, string targetEntityId, string ipAddress, CancellationToken cancellationToken = default);
}
