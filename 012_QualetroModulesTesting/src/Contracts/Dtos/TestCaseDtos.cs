/*
 * Immutable records for test cases: a summary form with an assertion count and optional method and
 * URL, and a detail form with full request, assertions and extractions, both embedding the
 * endpoint record.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Trailing parameters default to null or zero, so callers may omit them.
/// </summary>
public record TestCaseDto(
    Guid Id,
    string Name,
    int Order,
    string AuthMode,
    string AuthType,
    LinkedEndpointInfoDto LinkedEndpoint,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? FixtureScopeJson = null,
    string? CaptureToFixtureName = null,
    string? Method = null,
    string? Url = null,
    int AssertionCount = 0);

/// <summary>
/// RowVersion is a string that defaults to null when omitted.
/// </summary>
public record TestCaseDetailDto(
    Guid Id,
    string Name,
    int Order,
    string AuthMode,
    string AuthType,
    RequestConfigDto RequestConfig,
    IReadOnlyList<AssertionDto> Assertions,
    IReadOnlyList<ResponseExtractionDto> ResponseExtractions,
    LinkedEndpointInfoDto LinkedEndpoint,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? FixtureScopeJson = null,
    string? CaptureToFixtureName = null,
    string? RowVersion = null);

/// <summary>
/// SpecVersionNumber defaults to null.
/// </summary>
public record LinkedEndpointInfoDto(
    Guid EndpointPublicId,
    string Path,
    string Method,
    string? SpecVersionNumber = null);
