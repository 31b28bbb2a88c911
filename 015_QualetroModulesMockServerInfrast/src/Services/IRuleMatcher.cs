using Qualetro.Modules.MockServer.Domain.Entities;
using Microsoft.AspNetCore.Http;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Rule order matters: the first match wins, so earlier rules shadow later ones that overlap them.
/// Returns null when no rule matches.
/// </summary>
public interface IRuleMatcher
{
    /// <summary>
    /// Find the first matching rule for the given request context.
    /// </summary>
    MockRule? FindMatch(
        IReadOnlyList<MockRule> rules,
        string method,
        string path,
        IQueryCollection query,
        IHeaderDictionary headers);
}
