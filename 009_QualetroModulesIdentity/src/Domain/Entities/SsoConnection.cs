using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// An organization's single sign-on connection, mirrored as an Auth0 enterprise connection. It
/// starts as <see cref="SsoConnectionStatus.Draft"/>; at most one connection of an organization is
/// active. MetadataXml and SigningCertificate are stored encrypted by the caller.
/// </summary>
public class SsoConnection : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string Name { get; private set; } = null!;
    public SsoProtocol Protocol { get; private set; }
    public SsoConnectionStatus Status { get; private set; }

    /// <summary>Name of the Auth0 connection; unique across all organizations.</summary>
    public string Auth0ConnectionName { get; private set; } = null!;

    /// <summary>Auth0's id for the connection; null until Auth0 has created it.</summary>
    public string? Auth0ConnectionId { get; private set; }

    public string? EntityId { get; private set; }
    public string? AcsUrl { get; private set; }
    public string? MetadataUrl { get; private set; }
    public string? MetadataXml { get; private set; }
    public string? SigningCertificate { get; private set; }
    public string? AttributeMappingJson { get; private set; }
    public bool JustInTimeProvisioningEnabled { get; private set; }

    /// <summary>Custom role given to users provisioned through this connection.</summary>
    public long? DefaultRoleId { get; private set; }

    public DateTime? LastUsedAt { get; private set; }
    public string? LastErrorMessage { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private SsoConnection() { }

    /// <summary>
    /// "{slug}-saml" or "{slug}-oidc", cut to the 128 characters Auth0 allows; the caller makes it
    /// unique.
    /// </summary>
    public static string BuildAuth0ConnectionName(string organizationSlug, SsoProtocol protocol)
    {
        var name = $"{organizationSlug}-{protocol.ToString().ToLowerInvariant()}";
        return name.Length <= 128 ? name : name[..128];
    }

    public static SsoConnection Create(
        long organizationId,
        string name,
        SsoProtocol protocol,
        string auth0ConnectionName,
        string? attributeMappingJson = null)
    {
        return new SsoConnection
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Protocol = protocol,
            Status = SsoConnectionStatus.Draft,
            Auth0ConnectionName = auth0ConnectionName,
            AttributeMappingJson = attributeMappingJson,
        };
    }

    public void Rename(string name) => Name = name.Trim();

    public void UpdateMetadata(string? metadataUrl, string? metadataXml, string? signingCertificate)
    {
        MetadataUrl = metadataUrl;
        MetadataXml = metadataXml;
        SigningCertificate = signingCertificate;
    }

    public void UpdateAttributeMapping(string? attributeMappingJson) => AttributeMappingJson = attributeMappingJson;

    public void SetJitProvisioning(bool enabled) => JustInTimeProvisioningEnabled = enabled;

    public void SetDefaultRole(long? customRoleId) => DefaultRoleId = customRoleId;

    /// <summary>Records what Auth0 returned for the created connection and clears any error.</summary>
    public void SetAuth0Details(string auth0ConnectionId, string? entityId, string? acsUrl)
    {
        Auth0ConnectionId = auth0ConnectionId;
        EntityId = entityId;
        AcsUrl = acsUrl;
        LastErrorMessage = null;
        if (Status == SsoConnectionStatus.Error)
        {
            Status = SsoConnectionStatus.Draft;
        }
    }

    public void MarkError(string message)
    {
        Status = SsoConnectionStatus.Error;
        LastErrorMessage = message;
    }

    /// <summary>
    /// Opens the connection for sign-in. Throws <see cref="InvalidOperationException"/> while Auth0
    /// has no connection for it or it has no identity provider metadata.
    /// </summary>
    public void Activate()
    {
        if (string.IsNullOrWhiteSpace(Auth0ConnectionId))
        {
            throw new InvalidOperationException("The connection has not been created at the identity provider yet.");
        }

        if (string.IsNullOrWhiteSpace(MetadataUrl) && string.IsNullOrWhiteSpace(MetadataXml))
        {
            throw new InvalidOperationException("The connection has no identity provider metadata.");
        }

        Status = SsoConnectionStatus.Active;
        LastErrorMessage = null;
    }

    public void Disable() => Status = SsoConnectionStatus.Disabled;

    public void Delete(long? userId = null)
    {
        Status = SsoConnectionStatus.Disabled;
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = userId;
    }
}
