namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>API key data transfer object (without the actual key value).</summary>
public record ApiKeyDto(
    Guid Id,
    string Name,
    string KeyPrefix,
    DateTime CreatedAt,
    DateTime? ExpiresAt,
    DateTime? LastUsedAt,
    bool IsRevoked,
    string? CreatedByName
);
