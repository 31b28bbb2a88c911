/*
 * Immutable record of security scheme fields; Name and Type are non-nullable, the other strings
 * optional.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public record ParsedSecuritySchemeComponent(
    string Name,
    string Type,
    string? Scheme,
    string? BearerFormat,
    string? Description,
    string? ApiKeyName,
    string? ApiKeyLocation,
    string? OpenIdConnectUrl,
    string? FlowsJson);
