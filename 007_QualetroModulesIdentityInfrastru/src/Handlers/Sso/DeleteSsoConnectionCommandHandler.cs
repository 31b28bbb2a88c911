/*
 * Soft-deletes an organization's SSO connection and then removes it from Auth0. Both lookups are
 * scoped to the organization, and deletion is refused while any verified domain still requires SSO
 * through the connection. The local soft-delete is saved before the Auth0 call, so an
 * Auth0ManagementException only produces a failure audit entry and the request still completes
 * without error.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.DeleteSsoConnection;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Sso;

public class DeleteSsoConnectionCommandHandler
    : ICommandHandler<DeleteSsoConnectionCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IAuth0ManagementService _auth0;
    private readonly ISecurityAuditService _auditService;

    public DeleteSsoConnectionCommandHandler(
        IdentityDbContext dbContext,
        IAuth0ManagementService auth0,
        ISecurityAuditService auditService)
    {
        _dbContext = dbContext;
        _auth0 = auth0;
        _auditService = auditService;
    }

    public async Task Handle(DeleteSsoConnectionCommand request, CancellationToken cancellationToken)
    {
        // Read without tracking because only the organization's Id is used; the connection below
        // is tracked so that Delete can be saved.
        var organization = await _dbContext.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException(
                $"Organization with Id {request.OrganizationPublicId} not found.",
                "ORGANIZATION_NOT_FOUND");

        // Matching on both public id and organization means that a connection belonging to another
        // organization yields SSO_CONNECTION_NOT_FOUND.
        var connection = await _dbContext.SsoConnections
            .FirstOrDefaultAsync(
                c => c.PublicId == request.ConnectionPublicId && c.OrganizationId == organization.Id,
                cancellationToken)
            ?? throw new NotFoundException(
                $"SSO connection with Id {request.ConnectionPublicId} not found.",
                "SSO_CONNECTION_NOT_FOUND");

        // Refuse to delete if any verified domain is still enforcing SSO
        // through this connection — the caller must first disable enforcement
        // on the domain.
        var enforcingDomain = await _dbContext.VerifiedDomains
            .AnyAsync(d => d.SsoConnectionId == connection.Id && d.SsoRequired,
                cancellationToken);

        if (enforcingDomain)
        {
            throw new ValidationException(
                "Cannot delete this SSO connection while a verified domain still enforces SSO through it. Disable SSO enforcement on the domain first.",
                "SSO_CONNECTION_IN_USE");
        }

        // The name and Auth0 id are copied before Delete, and the audit entries and the Auth0 call
        // use these copies.
        var connectionName = connection.Name;

        var auth0Id = connection.Auth0ConnectionId;

        // 1. Soft-delete internally first so the connection is gone even if the Auth0 call fails.
        connection.Delete(request.UserId);
        // This save commits the soft-delete on its own, and nothing after it undoes it. When the
        // Auth0 id is blank, the remote call is skipped and the deletion is audited as a success.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // 2. Then remove from Auth0 (best-effort).
        if (!string.IsNullOrWhiteSpace(auth0Id))
        {
            // Only Auth0ManagementException is caught: it is audited as a failure, and the early
            // return stops a success entry from following. Other exception types propagate after
            // the soft-delete has already been saved.
            try
            {
                await _auth0.DeleteConnectionAsync(auth0Id, cancellationToken);
            }
            catch (Auth0ManagementException ex)
            {
                await _auditService.LogAsync(
                    eventType        : "sso.connection_deleted",
                    action           : "failure",
                    actor            : request.UserId.ToString(),
                    organizationId   : organization.Id,
                    targetEntityType : "SsoConnection",
                    targetEntityId   : connection.PublicId.ToString(),
                    details          : connectionName,
                    failureReason    : "Auth0 delete failed: " + ex.Message,
                    cancellationToken: cancellationToken);
                // Row is already soft-deleted; surfaced for audit but not for user action.
                return;
            }
        }

        // Reached when the Auth0 deletion succeeded or when there was no Auth0 id to delete, and
        // both cases are audited as success.
        await _auditService.LogAsync(
            eventType        : "sso.connection_deleted",
            action           : "success",
            actor            : request.UserId.ToString(),
            organizationId   : organization.Id,
            targetEntityType : "SsoConnection",
            targetEntityId   : connection.PublicId.ToString(),
            details          : connectionName,
            cancellationToken: cancellationToken);
    }
}
