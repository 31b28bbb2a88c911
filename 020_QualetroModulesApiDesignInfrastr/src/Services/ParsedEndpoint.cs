namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>Lightweight record for a parsed OpenAPI endpoint.</summary>
public record ParsedEndpoint(
    string Path,
    string Method,
    string? Summary,
    string? Description,
    string? OperationId,
    IReadOnlyList<string> Tags,
    bool IsDeprecated,
    IReadOnlyList<ParsedParameter> Parameters,
    ParsedRequestBody? RequestBody,
    IReadOnlyList<ParsedResponse> Responses,
    IReadOnlyList<ParsedSecurityRequirement>? Security = null);
