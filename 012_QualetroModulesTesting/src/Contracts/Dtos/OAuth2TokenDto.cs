/*
 * Immutable record describing an OAuth2 token's name, scope, grant type, status, expiry and
 * timestamps, without any token value.
 */
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record OAuth2TokenDto(
    Guid Id,
    string TokenName,
    string Scope,
    OAuth2GrantType GrantType,
    bool IsActive,
    DateTime? ExpiresAt,
    bool IsExpired,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);
