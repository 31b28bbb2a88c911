/*
 * Portal settings, with a section-name constant, a public host and a string-keyed map of canonical
 * base URL overrides.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public class PortalOptions
{
    public const string SectionName = "Portal";

    public string PublicHost { get; init; } = string.Empty;

    public Dictionary<string, string> CanonicalBaseUrlOverrides { get; init; } = new();
}
