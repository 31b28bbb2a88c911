using Microsoft.AspNetCore.Http;
using Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

namespace Qualetro.Modules.Identity.Infrastructure.Services.Scim;

/// <summary>
/// Real <see cref="IScimBaseUrlProvider"/> sourced from <see cref="IHttpContextAccessor"/>.
/// Composes <c>{scheme}://{host}/scim/v2/{slug}</c> from the current request, so SCIM 2.0
/// spec subresources (ServiceProviderConfig, Schemas, ResourceTypes) point back to the same
/// surface clients used.
///
/// Without a current request, a relative path with no host info is returned.
/// </summary>
public class HttpContextScimBaseUrlProvider : IScimBaseUrlProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpContextScimBaseUrlProvider(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// The slug is inserted as given, without escaping.
    /// </summary>
    public string GetBaseUrl(string organizationSlug)
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        if (request is null)
        {
            // Without a request there is no host, so callers get a root-relative path such as
            // "/scim/v2/acme".
            return $"/scim/v2/{organizationSlug}";
        }

        // Uses the scheme and host the request arrived with; behind a proxy these are whatever the
        // server received.
        var scheme = request.Scheme;
        var host = request.Host.Value;
        return $"{scheme}://{host}/scim/v2/{organizationSlug}";
    }
}
