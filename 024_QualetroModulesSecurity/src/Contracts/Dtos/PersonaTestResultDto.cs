namespace Qualetro.Modules.Security.Contracts.Dtos;

/// <summary>
/// Result of a single live HTTP probe for a persona misconfiguration type.
/// </summary>
public record PersonaTestResultDto(
    bool Success,
    int? StatusCode,
    string? ProbeUrl,
    string? ErrorMessage,
    long ElapsedMs
);
