namespace Qualetro.Modules.Identity.Infrastructure.Services.Scim;

/// <summary>
/// SCIM filter parser for GET /Users?filter=...
/// </summary>
public interface IScimFilterParser
{
    /// <summary>
    /// Turns a raw filter query value into a ScimFilter.
    /// </summary>
    ScimFilter Parse(string filter);
}
