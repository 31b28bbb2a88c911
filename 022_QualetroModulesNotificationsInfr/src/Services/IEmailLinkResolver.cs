namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Resolves email-facing absolute base URLs.
/// </summary>
public interface IEmailLinkResolver
{
    /// <summary>
    /// Base for API-served links (e.g. unsubscribe). Host-level only, no path components.
    /// </summary>
    string GetBaseUrl();

    /// <summary>
    /// Base for SPA app-shell links. Includes any path prefix.
    /// </summary>
    string GetAppShellBaseUrl();
}
