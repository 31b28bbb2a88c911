using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.ValueObjects;

/// <summary>
/// The design-stated defaults per strategy (PD-DEFAULTS-SEVEN-04, v.1.10.0 § Key_Terms_And_Glossary
/// "Versioning Strategy").
/// </summary>
public static class VersioningStrategyDefaults
{
    /// <summary>Returns the default URL-path strategy: <c>/v{major}/...</c>.</summary>
    public static VersioningStrategy UrlPath() => new(
        VersioningStrategyType.UrlPath,
        ParameterName: "v",
        UrlPattern: "/v{major}",
        DefaultBehavior: DefaultVersionBehavior.Latest,
        StrictMode: false);

    /// <summary>Returns the default header strategy: where <c>Api-Version</c> selects the version.</summary>
    public static VersioningStrategy Header() => new(
        VersioningStrategyType.Header,
        ParameterName: "Api-Version",
        UrlPattern: null,
        DefaultBehavior: DefaultVersionBehavior.Latest,
        StrictMode: false);

    /// <summary>Returns the default query-parameter strategy: where <c>?api-version=</c> selects the version.</summary>
    public static VersioningStrategy QueryParam() => new(
        VersioningStrategyType.QueryParam,
        ParameterName: "api-version",
        UrlPattern: null,
        DefaultBehavior: DefaultVersionBehavior.Latest,
        StrictMode: false);

    /// <summary>Returns the default content-negotiation strategy: <c>Accept: application/vnd.{spec}.v{major}+json</c>.</summary>
    public static VersioningStrategy ContentNegotiation() => new(
        VersioningStrategyType.ContentNegotiation,
        ParameterName: "Accept",
        UrlPattern: "application/vnd.{spec}.v{major}+json",
        DefaultBehavior: DefaultVersionBehavior.Latest,
        StrictMode: false);

    /// <summary>Returns the default for <paramref name="type"/>; throws for an unrecognised value.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The type is not a recognised strategy.</exception>
    public static VersioningStrategy ForType(VersioningStrategyType type) => type switch
    {
        VersioningStrategyType.UrlPath => UrlPath(),
        VersioningStrategyType.Header => Header(),
        VersioningStrategyType.QueryParam => QueryParam(),
        VersioningStrategyType.ContentNegotiation => ContentNegotiation(),
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown strategy type.")
    };
}
