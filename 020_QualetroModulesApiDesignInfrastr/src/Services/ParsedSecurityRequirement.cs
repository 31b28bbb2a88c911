namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>A single OpenAPI security requirement: scheme name and optional scopes.</summary>
public record ParsedSecurityRequirement(string SchemeName, IReadOnlyList<string> Scopes);
