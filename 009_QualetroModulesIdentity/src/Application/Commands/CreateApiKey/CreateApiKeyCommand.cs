using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

// Permission-checked command — carries `[RequirePermission("org:manage-security")]`,
// `[RequireVerifiedEmail]` and `[RequireOrgContextMatch]`, which the cross-module
// authorization pipeline enforces.
//
// `[RequireOrgContextMatch]` scopes the command to the caller's single active
// organization (`OrganizationPublicId` must match the active organization).

namespace Qualetro.Modules.Identity.Application.Commands.CreateApiKey;

/// <summary>
/// The three attributes stack: the caller needs the permission, a verified email, and
/// OrganizationPublicId equal to their active organization. UserId and each scope's ProjectPublicId
/// are not covered by the organization match.
/// </summary>
[RequirePermission("org:manage-security")]
[RequireVerifiedEmail]
[RequireOrgContextMatch]
public record CreateApiKeyCommand(
    Guid OrganizationPublicId,
    string Name,
    long UserId,
    DateTime? ExpiresAt = null,
    IReadOnlyList<ApiKeyScopeInput>? Scopes = null) : ICommand<ApiKeyCreatedDto>, IOrgContextScoped;

/// <summary>
/// One requested scope on a new API key: a permission, optionally limited to a project.
/// </summary>
public record ApiKeyScopeInput(string Permission, Guid? ProjectPublicId = null);
