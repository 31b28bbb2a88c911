/*
 * Immutable records describing a saved HTTP request configuration and its headers; redirects and
 * SSL verification default to on when the caller omits them.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record RequestConfigDetailDto(
    Guid Id,
    string Method,
    string Url,
    string? Body,
    string? ContentType,
    int? TimeoutMs,
    string? PreRequestScript,
    string? PostResponseScript,
    IReadOnlyList<RequestHeaderDto> Headers,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    bool FollowRedirects = true,
    bool VerifySsl = true,
    string? UrlEncoding = null);

/// <summary>
/// One header row, carrying its own Order and IsEnabled values.
/// </summary>
public record RequestHeaderDto(
    Guid Id,
    string Key,
    string Value,
    bool IsEnabled,
    int Order);
