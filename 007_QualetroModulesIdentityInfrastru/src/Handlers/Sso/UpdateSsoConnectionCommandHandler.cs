/*
 * Applies a partial update to one organization's SAML SSO connection and returns it as a DTO.
 * After a billing feature check, it can rename the connection, replace its metadata and sync that
 * to Auth0, change the attribute mapping, JIT provisioning and default role, and activate or
 * disable it. A null field in the command leaves the stored value unchanged. All edits go to the
 * tracked entity and are committed by one final save, followed by an audit entry.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.UpdateSsoConnection;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Sso;

public class UpdateSsoConnectionCommandHandler
    : ICommandHandler<UpdateSsoConnectionCommand, SsoConnectionDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IAuth0ManagementService _auth0;
    private readonly ISecretEncryptionService _encryption;
    private readonly ISecurityAuditService _auditService;
    // SAML connection updates are gated behind the `saml_sso` billing feature.
    private readonly IBillingModule _billing;

    public UpdateSsoConnectionCommandHandler(
        IdentityDbContext dbContext,
        IAuth0ManagementService auth0,
        ISecretEncryptionService encryption,
        ISecurityAuditService auditService,
        IBillingModule billing)
    {
        _dbContext = dbContext;
        _auth0 = auth0;
        _encryption = encryption;
        _auditService = auditService;
        _billing = billing;
    }

    public async Task<SsoConnectionDto> Handle(UpdateSsoConnectionCommand request, CancellationToken cancellationToken)
    {
        // Activate and Disable are nullable, so only an explicit true counts. Both true is
        // rejected before any database access.
        if (request.Activate == true && request.Disable == true)
        {
            throw new ValidationException("Cannot activate and disable in the same request.", "SSO_CONFLICTING_STATUS");
        }

        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization with Id {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // Called with the internal Id, before the connection is loaded or changed.
        await _billing.CheckFeatureAsync(organization.Id, "saml_sso", cancellationToken);

        // Loaded with tracking because it is modified and saved. The organization filter means
        // another organization's connection gives the same not-found error as a missing one.
        var connection = await _dbContext.SsoConnections
            .FirstOrDefaultAsync(c => c.PublicId == request.ConnectionPublicId && c.OrganizationId == organization.Id, cancellationToken)
            ?? throw new NotFoundException($"SSO connection with Id {request.ConnectionPublicId} not found.", "SSO_CONNECTION_NOT_FOUND");

        // A blank or whitespace name means no change, so the name cannot be cleared this way.
        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            connection.Rename(request.Name);
        }

        // For the XML and certificate, null keeps the stored encrypted value, an empty string
        // clears it to null, and any other value is encrypted. For example, MetadataXml "" with
        // SigningCertificate null stores a null XML and keeps the existing certificate.
        if (request.MetadataUrl is not null || request.MetadataXml is not null || request.SigningCertificate is not null)
        {
            // Unlike the other two, an empty URL is kept as an empty string rather than turned
            // into null.
            var metadataUrl = request.MetadataUrl ?? connection.MetadataUrl;
            var metadataXml = request.MetadataXml is not null
                ? (request.MetadataXml.Length == 0 ? null : _encryption.Encrypt(request.MetadataXml))
                : connection.MetadataXml;
            var certificate = request.SigningCertificate is not null
                ? (request.SigningCertificate.Length == 0 ? null : _encryption.Encrypt(request.SigningCertificate))
                : connection.SigningCertificate;
            connection.UpdateMetadata(metadataUrl, metadataXml, certificate);

            // Push metadata changes to Auth0. A rejection marks the connection as
            // errored and is reported to the caller as a validation error.
            if (!string.IsNullOrWhiteSpace(connection.Auth0ConnectionId))
            {
                // Only domains with a VerifiedAt value are sent to Auth0 as domain aliases.
                var domains = await _dbContext.VerifiedDomains
                    .AsNoTracking()
                    .Where(d => d.OrganizationId == organization.Id && d.VerifiedAt != null)
                    .Select(d => d.Domain)
                    .ToListAsync(cancellationToken);
                try
                {
                    // Auth0 receives the raw request XML and certificate, which are null when
                    // unchanged, not the encrypted values stored locally.
                    await _auth0.UpdateSamlConnectionAsync(
                        connection.Auth0ConnectionId,
                        new SamlConnectionOptions(
                            metadataUrl,
                            request.MetadataXml,
                            request.SigningCertificate,
                            DomainAliases: domains,
                            Region: organization.Region.ToString().ToLowerInvariant()),
                        cancellationToken);
                }
                catch (Auth0ManagementException ex)
                {
                    // This save also persists the rename and metadata changes already applied to
                    // the tracked entity, together with the error state.
                    connection.MarkError(ex.Message);
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    throw new ValidationException(
                        $"Auth0 rejected the SAML connection update: {ex.Message}",
                        "SSO_AUTH0_ERROR");
                }
            }
        }

        // A blank mapping is ignored, just like a blank name.
        if (!string.IsNullOrWhiteSpace(request.AttributeMappingJson))
        {
            connection.UpdateAttributeMapping(request.AttributeMappingJson);
        }

        if (request.JustInTimeProvisioningEnabled.HasValue)
        {
            connection.SetJitProvisioning(request.JustInTimeProvisioningEnabled.Value);
        }

        // The connection stores the internal role Id, but the DTO needs the public id, so it is
        // resolved here.
        Guid? resolvedDefaultRolePublicId = null;
        if (request.DefaultRolePublicId.HasValue)
        {
            // The role must belong to the same organization, or the whole update fails before
            // anything is saved.
            var role = await _dbContext.CustomRoles
                .FirstOrDefaultAsync(r => r.PublicId == request.DefaultRolePublicId.Value && r.OrganizationId == organization.Id, cancellationToken)
                ?? throw new NotFoundException("Default role not found in this organization.", "CUSTOM_ROLE_NOT_FOUND");

            connection.SetDefaultRole(role.Id);
            resolvedDefaultRolePublicId = role.PublicId;
        }
        else if (connection.DefaultRoleId.HasValue)
        {
            // When no new role is given, the current role is looked up only to fill the DTO. If
            // that role is missing, the public id becomes null.
            var currentRole = await _dbContext.CustomRoles
                .AsNoTracking()
                .FirstOrDefaultAsync(r => r.Id == connection.DefaultRoleId.Value, cancellationToken);
            resolvedDefaultRolePublicId = currentRole?.PublicId;
        }

        if (request.Activate == true)
        {
            // Only one connection per organization may be Active. This connection is excluded, so
            // activating an already active connection passes this check.
            var otherActive = await _dbContext.SsoConnections
                .AnyAsync(c => c.OrganizationId == organization.Id && c.Id != connection.Id && c.Status == Domain.Enums.SsoConnectionStatus.Active, cancellationToken);
            if (otherActive)
            {
                throw new ConflictException("Another active SSO connection already exists. Disable it first.", "SSO_ACTIVE_CONNECTION_EXISTS");
            }
            try
            {
                connection.Activate();
            }
            catch (InvalidOperationException ex)
            {
                // The domain's activation rule failure is reported with the message from Activate.
                throw new ValidationException(ex.Message, "SSO_ACTIVATION_INVALID");
            }
        }
        else if (request.Disable == true)
        {
            connection.Disable();
        }

        connection.SetModified(request.UserId);
        // Commits every change above in one save. Any earlier throw, apart from the Auth0 error
        // path, leaves the stored connection untouched.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Activation takes precedence over disabling, and disabling over a plain update. The audit
        // entry is written only after the save succeeds.
        var action = request.Activate == true
            ? "sso.connection_activated"
            : request.Disable == true ? "sso.connection_disabled" : "sso.connection_updated";
        await _auditService.LogAsync(
            action,
            "success",
            request.UserId.ToString(),
            organizationId: organization.Id,
            targetEntityType: "SsoConnection",
            targetEntityId: connection.PublicId.ToString(),
            details: connection.Name,
            cancellationToken: cancellationToken);

        return SsoConnectionMapper.ToDto(connection, resolvedDefaultRolePublicId);
    }
}
