namespace Qualetro.Shared.Tenancy;

/// <summary>
/// Reserved workspace slugs.
/// </summary>
public static class ReservedSlugs
{
    /// <summary>
    /// Lookups ignore case, so "API" and "Api" are reserved as well as "api".
    /// </summary>
    private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "www", "app", "api", "admin", "auth", "cdn", "config", "console", "ftp", "git",
        "gitlab", "github", "graphql", "grpc", "hub", "internal", "localhost", "mail",
        "manage", "mcp", "monitor", "ns", "ns1", "ns2", "oauth", "preview", "smtp",
        "static", "system", "webhook", "ws",
        "qualetro", "route", "base", "mock", "portal", "trust", "gateway",

        "docs", "docs-api", "developers", "developer", "about", "blog", "careers",
        "contact", "help", "legal", "news", "press", "pricing", "privacy", "sales",
        "security", "status", "support", "terms", "cookies", "signup", "login",
        "logout", "register", "account", "password", "billing", "dashboard",

        "eu", "us", "asia",

        "dev", "staging", "prod", "test", "qa",

        "abuse", "postmaster", "webmaster", "hostmaster", "info"
    };

    /// <summary>
    /// A slug such as "my-api-dev" is caught by suffix, while a bare "dev" is caught only by the
    /// exact-match set above. "-prod" is not a suffix entry.
    /// </summary>
    private static readonly string[] ReservedSuffixes = ["-dev", "-staging", "-test", "-qa"];

    /// <summary>
    /// Returns true if the given slug matches a reserved name exactly (case-insensitive).
    /// </summary>
    public static bool IsReserved(string slug) => Reserved.Contains(slug);

    /// <summary>
    /// Returns true if the given slug has a reserved environment suffix (e.g. my-api-dev,
    /// my-api-staging).
    /// </summary>
    public static bool HasReservedSuffix(string slug)
    {
        foreach (string suffix in ReservedSuffixes)
        {
            // Only the ending is matched, so "dev-tools" passes and "tools-dev" is rejected.
            if (slug.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
