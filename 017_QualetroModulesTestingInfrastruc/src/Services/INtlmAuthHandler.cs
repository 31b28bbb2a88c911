/*
 * Builds the NetworkCredential that IHttpProxyService.ExecuteRequestAsync accepts as
 * ntlmCredentials, from an NtlmAuthConfig.
 */
using System.Net;

using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public interface INtlmAuthHandler
{
    NetworkCredential CreateCredentials(NtlmAuthConfig config);
}
