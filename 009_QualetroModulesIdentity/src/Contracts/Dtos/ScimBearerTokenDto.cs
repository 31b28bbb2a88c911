/*
 * Immutable records describe SCIM bearer tokens: one reports a token's usage and revocation state,
 * the other returns a newly created token.
 */
namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record ScimBearerTokenDto(
    Guid Id,
    string Name,
    string TokenPrefix,
    Guid? SsoConnectionId,
    DateTime? ExpiresAt,
    DateTime? LastUsedAt,
    string? LastUsedIp,
    bool IsRevoked,
    DateTime? RevokedAt,
    DateTime CreatedAt);

/// <summary>
/// Of the two records, only this one carries the full plaintext token.
/// </summary>
public record ScimBearerTokenCreatedDto(
    Guid Id,
    string Name,
    string PlaintextToken,
    string TokenPrefix,
    DateTime? ExpiresAt);
