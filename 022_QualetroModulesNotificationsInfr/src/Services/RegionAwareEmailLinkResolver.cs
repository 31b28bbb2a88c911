using Microsoft.Extensions.Options;
using Qualetro.Modules.Notifications.Infrastructure.Configuration;
using Qualetro.Shared.Environment;
using Qualetro.Shared.Regions;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Resolves the host root for every email link and image. Precedence:
/// <list type="number">
///   <item>Explicit <c>Email:Templates:BaseUrl</c> override — anything other than the shipped
///   <c>"https://app.qualetro.dev"</c> default.</item>
///   <item><see cref="IRegionContext.RegionDomain"/> of the current region.</item>
///   <item>The shipped default <c>https://app.qualetro.dev</c>.</item>
/// </list>
/// </summary>
public class RegionAwareEmailLinkResolver : IEmailLinkResolver
{
    /// <summary>The "no override configured" value.</summary>
    private const string ShippedDefault = "https://app.qualetro.dev";

    private readonly EmailSettings _emailSettings;
    private readonly IRegionContext _regionContext;
    private readonly IEnvironmentContext _environmentContext;

    public RegionAwareEmailLinkResolver(
        IOptions<EmailSettings> emailSettings,
        IRegionContext regionContext,
        IEnvironmentContext environmentContext)
    {
        _emailSettings = emailSettings.Value;
        _regionContext = regionContext;
        _environmentContext = environmentContext;
    }

    public string GetBaseUrl()
    {
        // An explicit override always wins.
        var configured = _emailSettings.Templates?.BaseUrl;
        // The shipped default counts as "no override" under a case-insensitive match. Setting the
        // config to exactly that value therefore lets the region domain take over. The trailing
        // '/' is trimmed so paths such as "/verify-email" join without a double slash.
        if (!string.IsNullOrWhiteSpace(configured) && !string.Equals(configured, ShippedDefault, StringComparison.OrdinalIgnoreCase))
            return configured.TrimEnd('/');

        var regionDomain = _regionContext.RegionDomain;
        if (string.IsNullOrWhiteSpace(regionDomain))
            return ShippedDefault;

        return ComposeUrl(regionDomain);
    }

    /// <summary>
    /// This ignores the Email:Templates:BaseUrl override and the region entirely. Every link the
    /// module builds uses this URL.
    /// </summary>
    public string GetAppShellBaseUrl()
    {
        // The app shell is not per-region, so its URL comes from the environment,
        // never from the request's region.
        return ComposeUrl(_environmentContext.AppShellDomain);
    }

    private static string ComposeUrl(string domain)
    {
        var scheme = domain.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) ? "http" : "https";
        return $"{scheme}://{domain.TrimEnd('/')}";
    }
}
