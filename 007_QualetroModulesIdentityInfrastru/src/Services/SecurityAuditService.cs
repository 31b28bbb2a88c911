/*
 * Records security events as database rows and log lines, and mirrors events whose type starts
 * with "sso." or "scim." to an optional telemetry sink. LogAsync does all the work; each other
 * method is a shortcut that fills in a fixed event type, an outcome string and, where relevant, a
 * small JSON details object. Failures are logged and swallowed, so auditing does not throw into
 * the caller's flow, and an unsaved row is removed from the shared context.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Telemetry;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

public class SecurityAuditService : ISecurityAuditService
{
    private readonly IdentityDbContext _dbContext;
    private readonly ILogger<SecurityAuditService> _logger;
    /// <summary>
    /// When no telemetry is registered this stays null, and SSO and SCIM mirroring is skipped
    /// without error.
    /// </summary>
    private readonly ISecurityAuditTelemetry? _telemetry;

    public SecurityAuditService(
        IdentityDbContext dbContext,
        ILogger<SecurityAuditService> logger,
        ISecurityAuditTelemetry? telemetry = null)
    {
        _dbContext = dbContext;
        _logger = logger;
        _telemetry = telemetry;
    }

    public async Task LogAsync(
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
        CancellationToken cancellationToken = default)
    {
        // Declared outside the try so the catch block can tell whether an entity was created and
        // may still need detaching.
        SecurityAuditLog? auditLog = null;
        try
        {
            auditLog = SecurityAuditLog.Create(
                eventType,
                action,
                actor,
                actorEmail,
                actorIpAddress,
                userAgent,
                organizationId,
                targetUserId,
                targetEntityType,
                targetEntityId,
                details,
                failureReason);

            _dbContext.SecurityAuditLogs.Add(auditLog);
            // SaveChangesAsync flushes the whole context, so any other pending changes on this
            // same context are written along with the audit row.
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Security audit: {EventType} {Action} by {Actor} from {IpAddress}",
                eventType, action, actor, actorIpAddress ?? "unknown");

            // Mirror SSO + SCIM events to the audit telemetry sink.
            if (eventType.StartsWith("sso.", StringComparison.Ordinal)
                || eventType.StartsWith("scim.", StringComparison.Ordinal))
            {
                // Only non-null values are added, so the sink never receives null properties. For
                // example, organizationId 42 becomes the string "42".
                var properties = new Dictionary<string, string>();
                if (organizationId.HasValue) properties["organizationId"] = organizationId.Value.ToString();
                if (targetEntityType is not null) properties["targetEntityType"] = targetEntityType;
                if (targetEntityId is not null) properties["targetEntityId"] = targetEntityId;
                if (failureReason is not null) properties["failureReason"] = failureReason;

                _telemetry?.TrackAuditEvent(eventType, action, properties);
            }
        }
        catch (Exception ex)
        {
            // Every exception is caught here, including cancellation and errors from the telemetry
            // call after a successful save, so callers never see an audit failure.
            _logger.LogError(ex,
                "Failed to log security audit: {EventType} {Action} by {Actor}",
                eventType, action, actor);

            // When the save fails, the row stays tracked as Added. Detaching it keeps the next
            // SaveChangesAsync on this shared context from inserting it again. A failure after a
            // successful save leaves the row Unchanged, so nothing is detached.
            if (auditLog is not null && _dbContext.Entry(auditLog).State == EntityState.Added)
            {
                _dbContext.Entry(auditLog).State = EntityState.Detached;
            }
        }
    }

    public async Task LogAuthSuccessAsync(
        string userId,
        string email,
        string ipAddress,
        string userAgent,
        CancellationToken cancellationToken = default)
    {
        // The user id becomes the actor; organization and target fields are left null.
        await LogAsync(
            "auth.login",
            "success",
            userId,
            email,
            ipAddress,
            userAgent,
            cancellationToken: cancellationToken);
    }

    public async Task LogAuthFailureAsync(
        string? attemptedEmail,
        string? ipAddress,
        string? userAgent,
        string failureReason,
        CancellationToken cancellationToken = default)
    {
        // The actor is the literal "anonymous" because a failed login has no authenticated user,
        // and the attempted email may be null.
        await LogAsync(
            "auth.login",
            "failure",
            "anonymous",
            attemptedEmail,
            ipAddress,
            userAgent,
            failureReason: failureReason,
            cancellationToken: cancellationToken);
    }

    public async Task LogApiKeyCreatedAsync(
        long userId,
        string email,
        long organizationId,
        Guid apiKeyPublicId,
        string apiKeyName,
        string? ipAddress,
        CancellationToken cancellationToken = default)
    {
        // Serializes to a one-field object such as {"name":"Build key"}, which is stored as the
        // details text.
        var details = JsonSerializer.Serialize(new { name = apiKeyName });
        await LogAsync(
            "apikey.created",
            "success",
            userId.ToString(),
            email,
            ipAddress,
            organizationId: organizationId,
            targetEntityType: "ApiKey",
            targetEntityId: apiKeyPublicId.ToString(),
            details: details,
            cancellationToken: cancellationToken);
    }

    public async Task LogApiKeyRevokedAsync(
        long userId,
        string email,
        long organizationId,
        Guid apiKeyPublicId,
        string? ipAddress,
        CancellationToken cancellationToken = default)
    {
        // Unlike creation, a revocation carries no details payload.
        await LogAsync(
            "apikey.revoked",
            "success",
            userId.ToString(),
            email,
            ipAddress,
            organizationId: organizationId,
            targetEntityType: "ApiKey",
            targetEntityId: apiKeyPublicId.ToString(),
            cancellationToken: cancellationToken);
    }

    public async Task LogApiKeyUsedAsync(
        Guid apiKeyPublicId,
        long organizationId,
        string? ipAddress,
        bool success,
        string? failureReason = null,
        CancellationToken cancellationToken = default)
    {
        // No user acts here, so the actor is "apikey:" followed by the key's public id. The
        // success flag picks the "success" or "failure" action.
        await LogAsync(
            "apikey.used",
            success ? "success" : "failure",
            actor: $"apikey:{apiKeyPublicId}",
            actorIpAddress: ipAddress,
            organizationId: organizationId,
            targetEntityType: "ApiKey",
            targetEntityId: apiKeyPublicId.ToString(),
            failureReason: failureReason,
            cancellationToken: cancellationToken);
    }

    public async Task LogUserRoleChangedAsync(
        long actorUserId,
        string actorEmail,
        long organizationId,
        long targetUserId,
        string oldRole,
        string newRole,
        string? ipAddress,
        CancellationToken cancellationToken = default)
    {
        // Produces {"oldRole":"...","newRole":"..."}, where the property names come from the
        // variable names.
        var details = JsonSerializer.Serialize(new { oldRole, newRole });
        await LogAsync(
            "user.role_changed",
            "success",
            actorUserId.ToString(),
            actorEmail,
            ipAddress,
            organizationId: organizationId,
            targetUserId: targetUserId,
            targetEntityType: "User",
            targetEntityId: targetUserId.ToString(),
            details: details,
            cancellationToken: cancellationToken);
    }

    public async Task LogUserInvitedAsync(
        long actorUserId,
        string actorEmail,
        long organizationId,
        string invitedEmail,
        string role,
        string? ipAddress,
        CancellationToken cancellationToken = default)
    {
        var details = JsonSerializer.Serialize(new { invitedEmail, role });
        // No target user or entity is set, because the invitee appears only as an email inside
        // details.
        await LogAsync(
            "user.invited",
            "success",
            actorUserId.ToString(),
            actorEmail,
            ipAddress,
            organizationId: organizationId,
            details: details,
            cancellationToken: cancellationToken);
    }

    public async Task LogUserRemovedAsync(
        long actorUserId,
        string actorEmail,
        long organizationId,
        long removedUserId,
        string? ipAddress,
        CancellationToken cancellationToken = default)
    {
        // The removed user is recorded both as targetUserId and, as text, as targetEntityId.
        await LogAsync(
            "user.removed",
            "success",
            actorUserId.ToString(),
            actorEmail,
            ipAddress,
            organizationId: organizationId,
            targetUserId: removedUserId,
            targetEntityType: "User",
            targetEntityId: removedUserId.ToString(),
            cancellationToken: cancellationToken);
    }

    public async Task LogDataExportAsync(
        long userId,
        string email,
        long organizationId,
        string exportType,
        string? targetEntityType,
        string? targetEntityId,
        string? ipAddress,
        CancellationToken cancellationToken = default)
    {
        var details = JsonSerializer.Serialize(new { exportType });
        // Target type and id are passed through unchanged and may be null.
        await LogAsync(
            "data.export",
            "success",
            userId.ToString(),
            email,
            ipAddress,
            organizationId: organizationId,
            targetEntityType: targetEntityType,
            targetEntityId: targetEntityId,
            details: details,
            cancellationToken: cancellationToken);
    }
}
