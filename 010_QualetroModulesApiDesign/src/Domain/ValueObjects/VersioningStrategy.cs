using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Domain.ValueObjects;

/// <summary>
/// How an API exposes versions (v.1.10.0 § Key_Terms_And_Glossary "Versioning Strategy").
/// One per API (UC-VERSION-01 Open_Questions Q-VERSION-03, ANSWERED); equality based but collection-free
/// (PD-DEFAULTS-SEVEN-06), so a record.
/// </summary>
public record VersioningStrategy(
    VersioningStrategyType StrategyType,
    string ParameterName,
    string? UrlPattern,
    DefaultVersionBehavior DefaultBehavior,
    bool StrictMode)
{
    /// <summary>Throws if the strategy is unusable: a parameter name is required for all strategies, a URL pattern for UrlPath.</summary>
    public void Validate()
    {
        // Checked first, so a UrlPath strategy missing both values reports the parameter name, not
        // the pattern.
        if (string.IsNullOrWhiteSpace(ParameterName))
        {
            throw new ArgumentException("ParameterName is required.", nameof(ParameterName));
        }

        // Other strategies may carry a null pattern; content negotiation's pattern is optional
        // here.
        if (StrategyType is VersioningStrategyType.UrlPath && string.IsNullOrWhiteSpace(UrlPattern))
        {
            throw new ArgumentException("UrlPattern is required for UrlPath strategy.", nameof(UrlPattern));
        }
    }
}
