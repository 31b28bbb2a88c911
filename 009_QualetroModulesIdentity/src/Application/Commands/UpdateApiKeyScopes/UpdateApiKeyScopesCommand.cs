using Qualetro.Modules.Identity.Application.Commands.CreateApiKey;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.UpdateApiKeyScopes;

/// <summary>
/// Replaces the per-key scope set with the supplied list.
/// </summary>
[RequirePermission("org:manage-security")]
public record UpdateApiKeyScopesCommand(
    Guid OrganizationPublicId,
    Guid ApiKeyPublicId,
    long UserId,
    IReadOnlyList<ApiKeyScopeInput> Scopes) : ICommand;
