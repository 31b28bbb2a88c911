namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// DTO for authentication headers and query parameters.
/// </summary>
public sealed record RequestAuthApplicationDto(
    IReadOnlyDictionary<string, string> Headers,
    IReadOnlyDictionary<string, string> QueryParams);
