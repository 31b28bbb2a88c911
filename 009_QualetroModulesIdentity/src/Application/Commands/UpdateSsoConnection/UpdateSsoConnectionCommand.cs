using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.UpdateSsoConnection;

/// <summary>
/// Updates an existing SSO connection's mutable fields. Lifecycle transitions are requested
/// through the <see cref="Activate"/> and <see cref="Disable"/> intents.
/// </summary>
[RequirePermission("org:manage-security")]
[RequireOrgContextMatch]
public record UpdateSsoConnectionCommand(
    Guid OrganizationPublicId,
    Guid ConnectionPublicId,
    string? Name,
    string? MetadataUrl,
    string? MetadataXml,
    string? SigningCertificate,
    string? AttributeMappingJson,
    bool? JustInTimeProvisioningEnabled,
    Guid? DefaultRolePublicId,
    bool? Activate,
    bool? Disable,
    long UserId) : ICommand<SsoConnectionDto>, IOrgContextScoped;
