/*
 * Carries the outcome of parsing an OpenAPI specification as an immutable record. It holds a
 * success flag, the detected version and format, document metadata, and the errors and warnings,
 * plus the parsed endpoints, components, tags and document-level security. Callers that only
 * report metadata and diagnostics can use the shorter constructor.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Result of parsing an OpenAPI specification.
/// </summary>
public record OpenApiParseResult(
    bool Success,
    OpenApiVersion? Version,
    SpecificationFormat DetectedFormat,
    string? Title,
    string? SpecVersion,
    string? Description,
    string? ServerUrl,
    string? ContactEmail,
    string? LicenseIdentifier,
    IReadOnlyList<OpenApiError> Errors,
    IReadOnlyList<OpenApiWarning> Warnings,
    IReadOnlyList<ParsedEndpoint> Endpoints = null!,
    IReadOnlyList<ParsedSchema> Schemas = null!,
    IReadOnlyList<ParsedResponseComponent> ResponseComponents = null!,
    IReadOnlyList<ParsedParameterComponent> ParameterComponents = null!,
    IReadOnlyList<ParsedSecuritySchemeComponent> SecuritySchemeComponents = null!,
    IReadOnlyList<ParsedRequestBodyComponent> RequestBodyComponents = null!,
    IReadOnlyList<ParsedTagDefinition> TagDefinitions = null!,
    IReadOnlyList<ParsedHeaderComponent> HeaderComponents = null!,
    IReadOnlyList<ParsedSecurityRequirement> DocumentSecurity = null!)
{
    /// <summary>
    /// A call with exactly these eleven arguments binds here rather than to the primary
    /// constructor, because C# prefers the overload that needs no default values. It sets the eight
    /// endpoint, schema, component and tag lists to empty collections, but leaves DocumentSecurity
    /// null, so readers must null-check it.
    /// </summary>
    public OpenApiParseResult(
        bool Success,
        OpenApiVersion? Version,
        SpecificationFormat DetectedFormat,
        string? Title,
        string? SpecVersion,
        string? Description,
        string? ServerUrl,
        string? ContactEmail,
        string? LicenseIdentifier,
        IReadOnlyList<OpenApiError> Errors,
        IReadOnlyList<OpenApiWarning> Warnings)
        : this(Success, Version, DetectedFormat, Title, SpecVersion, Description, ServerUrl, ContactEmail, LicenseIdentifier, Errors, Warnings, [], [], [], [], [], [], [], [], null!) { }
}
