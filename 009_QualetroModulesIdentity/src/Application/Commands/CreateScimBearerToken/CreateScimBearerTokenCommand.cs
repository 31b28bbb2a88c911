using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CreateScimBearerToken;

/// <summary>
/// Creates a SCIM provisioning bearer token.
/// </summary>
[RequirePermission("org:manage-security")]
[RequireOrgContextMatch]
public record CreateScimBearerTokenCommand(
    Guid OrganizationPublicId,
    string Name,
    Guid? SsoConnectionPublicId,
    DateTime? ExpiresAt,
    long UserId
) : ICommand<ScimBearerTokenCreatedDto>, IOrgContextScoped;
