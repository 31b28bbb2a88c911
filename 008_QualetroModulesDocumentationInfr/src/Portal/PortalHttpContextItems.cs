/*
 * Holds a string key, named for HttpContext items, that marks requests as belonging to the portal
 * surface.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public static class PortalHttpContextItems
{
    public const string IsPortalSurface = "Qualetro.Portal.IsPortalSurface";
}
