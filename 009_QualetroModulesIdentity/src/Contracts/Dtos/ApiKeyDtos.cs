/*
 * Immutable records for API keys: scopes keyed by numeric project id or public Guid, a validation
 * outcome, and listing details per key.
 */
namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record ApiKeyScopeDto(string Permission, long? ProjectId);

public record ApiKeyScopeResponseDto(string Permission, Guid? ProjectPublicId);

/// <summary>
/// Scopes and ApiKeyName default to null, so four arguments suffice.
/// </summary>
public record ApiKeyValidationResult(
    bool IsValid,
    long? OrganizationId,
    long? UserId,
    string? ErrorMessage,
    IReadOnlyList<ApiKeyScopeDto>? Scopes = null,
    string? ApiKeyName = null);

public record ApiKeyDetailDto(
    Guid Id,
    string Name,
    string KeyPrefix,
    DateTime CreatedAt,
    DateTime? ExpiresAt,
    DateTime? LastUsedAt,
    bool IsRevoked,
    string CreatedByName,
    IReadOnlyList<ApiKeyScopeResponseDto> Scopes);
