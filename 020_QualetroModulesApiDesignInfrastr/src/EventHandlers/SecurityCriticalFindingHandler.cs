/*
 * Turns a critical security finding event into a critical governance alert on one API
 * specification of the event's project. The handler picks that project's non-deleted spec with the
 * lowest Id. It stops if there is no such spec or if an unresolved alert of the same type already
 * exists for that spec and organization. Otherwise it adds and saves a new alert. Any exception is
 * logged and swallowed, so the caller never sees a failure.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.Events.Security;

namespace Qualetro.Modules.ApiDesign.Infrastructure.EventHandlers;

public sealed class SecurityCriticalFindingHandler : INotificationHandler<SecurityCriticalFindingDetectedEvent>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ILogger<SecurityCriticalFindingHandler> _logger;

    public SecurityCriticalFindingHandler(
        ApiDesignDbContext dbContext,
        ILogger<SecurityCriticalFindingHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task Handle(SecurityCriticalFindingDetectedEvent notification, CancellationToken cancellationToken)
    {
        try
        {
            // Ordering by Id makes the choice repeatable when a project has several specs. Only
            // the Id is read, and no tracking is needed because nothing here is changed.
            var spec = await _dbContext.ApiSpecifications
                .AsNoTracking()
                .Where(s => s.ProjectId == notification.ProjectId && !s.IsDeleted)
                .OrderBy(s => s.Id)
                .Select(s => new { s.Id })
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            if (spec is null)
            {
                _logger.LogDebug(
                    "No API spec found for project {ProjectId} — skipping SecurityCriticalFinding alert",
                    notification.ProjectId);
                return;
            }

            // Only alerts with no ResolvedAt block a new one, so after the open alert is resolved,
            // the next event creates a fresh alert.
            var alreadyExists = await _dbContext.GovernanceAlerts
                .AnyAsync(a => a.ApiSpecificationId == spec.Id
                            && a.OrganizationId == notification.OrganizationId
                            && a.AlertType == GovernanceAlertType.SecurityCriticalFinding
                            && a.ResolvedAt == null,
                    cancellationToken)
                .ConfigureAwait(false);

            if (alreadyExists)
            {
                return;
            }

            // For example, Method "GET" and Path "/users" give "GET /users". If either is null,
            // the plain word "endpoint" is used.
            var endpoint = notification.Method is not null && notification.Path is not null
                ? $"{notification.Method} {notification.Path}"
                : "endpoint";

            var message = $"Critical security finding detected: {notification.Title} on {endpoint}";

            var alert = GovernanceAlert.Create(
                alertType: GovernanceAlertType.SecurityCriticalFinding,
                severity: AlertSeverity.Critical,
                apiSpecificationId: spec.Id,
                organizationId: notification.OrganizationId,
                message: message);

            _dbContext.GovernanceAlerts.Add(alert);
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Created SecurityCriticalFinding governance alert for spec {SpecId} / project {ProjectId}",
                spec.Id, notification.ProjectId);
        }
        catch (Exception ex)
        {
            // Cancellation exceptions are caught here too and are logged as errors rather than
            // rethrown.
            _logger.LogError(
                ex,
                "Failed to create SecurityCriticalFinding governance alert for project {ProjectId}",
                notification.ProjectId);
        }
    }
}
