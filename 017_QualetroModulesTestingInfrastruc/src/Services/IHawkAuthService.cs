/*
 * Takes a HawkAuthConfig with the request's method, URL, optional body and content type, and
 * returns a HawkAuthConfig asynchronously.
 */
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface IHawkAuthService
{
    Task<HawkAuthConfig> ComputeHawkAuthAsync(
        HawkAuthConfig config,
        string httpMethod,
        string requestUrl,
        string? requestBody,
        string? contentType);
}
