using Qualetro.Modules.Identity.Domain.Enums;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>
/// Read-only view of an admin-configured SSO connection.
///
/// No raw signing-cert fields surface here — only the boolean presence flags
/// the admin UI uses to render "cert uploaded" / "cert rotated" badges.
/// </summary>
public record SsoConnectionDto(
    Guid Id,
    string Name,
    SsoProtocol Protocol,
    SsoConnectionStatus Status,
    string? Auth0ConnectionName,
    string? EntityId,
    string? AcsUrl,
    string? MetadataUrl,
    bool HasMetadataXml,
    bool HasSigningCertificate,
    string? AttributeMappingJson,
    bool JustInTimeProvisioningEnabled,
    Guid? DefaultRolePublicId,
    DateTime? LastUsedAt,
    string? LastErrorMessage,
    DateTime CreatedAt);
