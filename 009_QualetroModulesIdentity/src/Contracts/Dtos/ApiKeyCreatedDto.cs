namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>Response when an API key is created. Contains the plaintext key - only shown once.</summary>
public record ApiKeyCreatedDto(
    Guid Id,
    string Name,
    string ApiKey,
    string KeyPrefix,
    DateTime? ExpiresAt
);
