namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Mock server read model for API responses.
/// </summary>
/// <param name="MockCode">Unique slug-format identifier (e.g. "SAMPLE_MOBILE_APP").</param>
/// <param name="MockUrl">Base URL for sending requests (http://localhost:5080/{MockCode}).</param>
/// <param name="RuleCount">Number of rules in this mock server.</param>
/// <param name="RowVersion">Row version for optimistic concurrency (base64). Include in PUT payload.</param>
public record MockServerDto(
    Guid Id,
    string MockCode,
    string Name,
    bool IsActive,
    bool ProxyModeEnabled,
    bool CorsEnabled,
    string MockUrl,
    int RuleCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null
);
