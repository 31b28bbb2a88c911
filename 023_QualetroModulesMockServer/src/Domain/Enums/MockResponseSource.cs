namespace Qualetro.Modules.MockServer.Domain.Enums;

/// <summary>
/// Tags what path produced a given <c>MockRequestLog</c> entry:
///
///   - <see cref="Rule"/>      — matched a configured mock rule and returned its response.
///   - <see cref="Smart"/>     — no rule matched, fell through to the smart-mock generator.
///   - <see cref="Proxy"/>     — forwarded to an upstream target.
///   - <see cref="NotFound"/>  — request matched nothing.
///   - <see cref="RateLimited"/> — request was cut short by a rate limit.
/// </summary>
public enum MockResponseSource
{
    /// <summary>
    /// Rule is zero, so an unset source reads as Rule. RateLimited is kept apart from NotFound so
    /// throttled requests stay distinguishable.
    /// </summary>
    Rule        = 0,
    Smart       = 1,
    Proxy       = 2,
    NotFound    = 3,
    RateLimited = 4,
}
