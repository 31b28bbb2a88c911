/*
 * Creates a SAML single sign-on connection for an organization, both as a local SsoConnection row
 * and as a connection at Auth0. Handle runs cheap request checks first, then database checks
 * scoped to the organization, and builds the entity with encrypted metadata. Only then does it
 * call Auth0 with the plaintext metadata and the organization's verified domains. On success, the
 * returned Auth0 ids are set on the entity before it is saved and audited. An
 * Auth0ManagementException instead saves the row marked as failed, audits the failure and rethrows
 * it as a validation error, while any other exception from that call propagates before anything is
 * saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Identity.Application.Commands.CreateSsoConnection;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Configuration;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Regions;
using Qualetro.Shared.Security;
using Qualetro.Modules.Billing.Contracts;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Sso;

public class CreateSsoConnectionCommandHandler
    : ICommandHandler<CreateSsoConnectionCommand, SsoConnectionDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IAuth0ManagementService _auth0;
    private readonly ISecretEncryptionService _encryption;
    private readonly ISecurityAuditService _auditService;
    private readonly IBillingModule _billing;
    private readonly IOptions<SsoFeatureFlagOptions> _ssoFlags;

    public CreateSsoConnectionCommandHandler(
        IdentityDbContext dbContext,
        IAuth0ManagementService auth0,
        ISecretEncryptionService encryption,
        ISecurityAuditService auditService,
        IBillingModule billing,
        IOptions<SsoFeatureFlagOptions> ssoFlags)
    {
        _dbContext = dbContext;
        _auth0 = auth0;
        _encryption = encryption;
        _auditService = auditService;
        _billing = billing;
        _ssoFlags = ssoFlags;
    }

    public async Task<SsoConnectionDto> Handle(
        CreateSsoConnectionCommand request,
        CancellationToken cancellationToken)
    {
        // The feature-flag gate comes before any validation or database access, so when the flag
        // is off every request is rejected the same way, whatever its content.
        if (!_ssoFlags.Value.CreateConnectionEnabled)
        {
            throw new ValidationException(
                "SSO connection creation is temporarily disabled.",
                "SSO_CREATE_DISABLED");
        }

        // Any protocol other than Saml is rejected here, so everything below can assume SAML,
        // including the call to CreateSamlConnectionAsync.
        if (request.Protocol != SsoProtocol.Saml)
        {
            throw new ValidationException(
                "Only SAML 2.0 is supported in this release. OIDC will be added in a future sprint.",
                "SSO_PROTOCOL_NOT_SUPPORTED");
        }

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ValidationException(
                "SSO connection name is required.", "SSO_NAME_REQUIRED");
        }

        // Only one metadata source is required: a URL alone or XML alone passes, and both may be
        // given. Whitespace-only strings count as missing.
        if (string.IsNullOrWhiteSpace(request.MetadataUrl) &&
            string.IsNullOrWhiteSpace(request.MetadataXml))
        {
            throw new ValidationException(
                "Either an IdP metadata URL or metadata XML must be supplied.",
                "SSO_METADATA_REQUIRED");
        }

        if (string.IsNullOrWhiteSpace(request.AttributeMappingJson))
        {
            throw new ValidationException(
                "Attribute mapping JSON is required.", "SSO_MAPPING_REQUIRED");
        }

        // The organization's internal Id, Slug and Region feed every later step; an unknown public
        // id ends the request here.
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException(
                $"Organization with Id {request.OrganizationPublicId} not found.",
                "ORGANIZATION_NOT_FOUND");

        // Cross-module call via Billing to ensure the organization's plan includes SAML SSO
        await _billing.CheckFeatureAsync(organization.Id, "saml_sso", cancellationToken);

        // Only connections in Active status count, so rows in any other status do not block
        // creating a new one.
        if (await _dbContext.SsoConnections.AnyAsync(
                c => c.OrganizationId == organization.Id &&
                     c.Status == SsoConnectionStatus.Active,
                cancellationToken))
        {
            throw new ConflictException(
                "This organization already has an active SSO connection. Disable it before creating a new one.",
                "SSO_ACTIVE_CONNECTION_EXISTS");
        }

        // The generated name is compared against every stored connection, not just this
        // organization's, because the query below does not filter by organization.
        var auth0Name = SsoConnection.BuildAuth0ConnectionName(organization.Slug, request.Protocol);

        // Uniqueness check: append a short random suffix if the name is already taken
        if (await _dbContext.SsoConnections.AnyAsync(
                c => c.Auth0ConnectionName == auth0Name,
                cancellationToken))
        {
            // The "N" Guid format is 32 hex digits with no dashes, and the first six are appended,
            // so a taken name gains a suffix like "-3f9a1c".
            auth0Name = auth0Name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        long? defaultRoleId = null;
        if (request.DefaultRolePublicId.HasValue)
        {
            // The role must belong to this organization, so a role id from another organization
            // gives the same not-found error as a missing one.
            var role = await _dbContext.CustomRoles.FirstOrDefaultAsync(
                    r => r.PublicId == request.DefaultRolePublicId.Value
                         && r.OrganizationId == organization.Id,
                    cancellationToken)
                ?? throw new NotFoundException(
                    "Default role not found in this organization.", "CUSTOM_ROLE_NOT_FOUND");
            defaultRoleId = role.Id;
        }

        // 1. Build the internal connection row first — so that even if the
        //    Auth0 call throws we can still save a row for audit + retry.
        var connection = SsoConnection.Create(
            organizationId: organization.Id,
            name: request.Name,
            protocol: request.Protocol,
            auth0ConnectionName: auth0Name,
            attributeMappingJson: request.AttributeMappingJson);

        connection.SetJitProvisioning(request.JustInTimeProvisioningEnabled);
        if (defaultRoleId.HasValue)
        {
            connection.SetDefaultRole(defaultRoleId);
        }

        // Only the stored copies are encrypted, and the plaintext XML and certificate from the
        // request are still what is sent to Auth0 below. Blank values are stored as null rather
        // than encrypted.
        var encryptedMetadata = string.IsNullOrWhiteSpace(request.MetadataXml)
            ? null
            : _encryption.Encrypt(request.MetadataXml);
        var encryptedCert = string.IsNullOrWhiteSpace(request.SigningCertificate)
            ? null
            : _encryption.Encrypt(request.SigningCertificate);
        connection.UpdateMetadata(request.MetadataUrl, encryptedMetadata, encryptedCert);

        // 2. Collect verified domains to pass to the SAML connection.
        var verifiedDomains = await _dbContext.VerifiedDomains
            .AsNoTracking()
            .Where(d => d.OrganizationId == organization.Id && d.VerifiedAt != null)
            .Select(d => d.Domain)
            .ToListAsync(cancellationToken);

        try
        {
            // The organization's Region enum name, lowercased, is passed as the region value, and
            // the fourth option argument is always null here.
            var result = await _auth0.CreateSamlConnectionAsync(
                auth0Name,
                request.Name,
                new SamlConnectionOptions(
                    request.MetadataUrl,
                    request.MetadataXml,
                    request.SigningCertificate,
                    null,
                    organization.Region.ToString().ToLowerInvariant(),
                    verifiedDomains),
                cancellationToken);

            // The Auth0 connection id, entity id and ACS URL are set only on success, so a row
            // saved through the catch block does not get them.
            connection.SetAuth0Details(
                result.Auth0ConnectionId,
                result.EntityId,
                result.AcsUrl);
        }
        catch (Auth0ManagementException ex)
        {
            // The failed row is committed by this SaveChangesAsync before the audit entry and the
            // rethrow, so it stays in the database after the caller receives SSO_PROVIDER_ERROR.
            connection.MarkError(ex.Message);
            _dbContext.SsoConnections.Add(connection);
            connection.SetCreated(request.UserId);
            await _dbContext.SaveChangesAsync(cancellationToken);
            await _auditService.LogAsync(
                eventType        : "sso.connection_create_failed",
                action           : "failure",
                actor            : request.UserId.ToString(),
                organizationId   : organization.Id,
                targetEntityType : "SsoConnection",
                targetEntityId   : connection.PublicId.ToString(),
                details          : request.Name,
                failureReason    : ex.Message,
                cancellationToken: cancellationToken);
            // Callers see a ValidationException carrying the Auth0 message, not the original
            // Auth0ManagementException.
            throw new ValidationException(
                $"Could not create the SAML connection: {ex.Message}",
                "SSO_PROVIDER_ERROR");
        }

        // Success path: the row is saved with its Auth0 details, and the audit entry is written
        // only after that save completes.
        connection.SetCreated(request.UserId);
        _dbContext.SsoConnections.Add(connection);
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _auditService.LogAsync(
            eventType        : "sso.connection_created",
            action           : "success",
            actor            : request.UserId.ToString(),
            organizationId   : organization.Id,
            targetEntityType : "SsoConnection",
            targetEntityId   : connection.PublicId.ToString(),
            details          : request.Name,
            cancellationToken: cancellationToken);

        // The request's role public id is returned as is, because it was already checked against
        // this organization above and needs no second lookup.
        return SsoConnectionMapper.ToDto(connection, request.DefaultRolePublicId);
    }
}
