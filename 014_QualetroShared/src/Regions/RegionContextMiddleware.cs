using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Qualetro.Shared.Regions;

/// <summary>
/// Stamps every response from this host with <c>X-RB-Region</c> so clients can
/// detect which region served the call.
/// </summary>
public class RegionContextMiddleware
{
    public const string HeaderName = "X-RB-Region";

    private readonly RequestDelegate _next;
    private readonly IRegionContext _regionContext;

    public RegionContextMiddleware(RequestDelegate next, IRegionContext regionContext)
    {
        _next = next;
        _regionContext = regionContext;
    }

    public Task InvokeAsync(HttpContext context)
    {
        // A header set by earlier middleware is left alone; this one only fills it in when it is
        // missing.
        if (!context.Response.Headers.ContainsKey(HeaderName))
        {
            // Enum names are lowercased, so RegionCode.Us is sent as "us".
            context.Response.Headers[HeaderName] = _regionContext.CurrentRegion.ToString().ToLowerInvariant();
        }
        // The header is written before the rest of the pipeline runs, while the response has not
        // started and headers can still change.
        return _next(context);
    }
}

public static class RegionContextMiddlewareExtensions
{
    /// <summary>
    /// Adds <see cref="RegionContextMiddleware"/> to the pipeline. Callers must register
    /// <see cref="IRegionContext"/> before this runs.
    /// </summary>
    public static IApplicationBuilder UseRegionContext(this IApplicationBuilder app) =>
        app.UseMiddleware<RegionContextMiddleware>();
}
