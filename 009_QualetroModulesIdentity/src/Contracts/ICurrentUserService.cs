using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// Provides access to the currently authenticated user and their organization context.
/// </summary>
public interface ICurrentUserService
{
    long? UserId { get; }
    Guid? UserPublicId { get; }
    string? Auth0Id { get; }
    string? Email { get; }
    string? Name { get; }
    long? CurrentOrganizationId { get; }
    Guid? CurrentOrganizationPublicId { get; }
    bool IsAuthenticated { get; }
    /// <summary>
    /// These are the non-nullable counterparts of UserId and CurrentOrganizationId, for handlers
    /// that cannot proceed without a user or an organization.
    /// </summary>
    long GetRequiredUserId();
    long GetRequiredOrganizationId();

    // API key / MCP client metadata
    bool IsApiKeyAuthenticated { get; }
    IReadOnlyList<ApiKeyScopeDto> ApiKeyScopes { get; }
    string? ApiKeyName { get; }
    bool IsMcpRequest { get; }
    string? SignalRConnectionId { get; }
}
