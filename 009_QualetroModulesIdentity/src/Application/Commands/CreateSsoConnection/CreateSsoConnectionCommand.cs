using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CreateSsoConnection;

/// <summary>
/// Creates a new SSO connection under an organization.
/// </summary>
[RequirePermission("org:manage-security")]
[RequireOrgContextMatch]
public record CreateSsoConnectionCommand(
    Guid OrganizationPublicId,
    string Name,
    SsoProtocol Protocol,
    string? MetadataUrl,
    string? MetadataXml,
    string? SigningCertificate,
    string? AttributeMappingJson,
    bool JustInTimeProvisioningEnabled,
    Guid? DefaultRolePublicId,
    long UserId
) : ICommand<SsoConnectionDto>, IOrgContextScoped;
