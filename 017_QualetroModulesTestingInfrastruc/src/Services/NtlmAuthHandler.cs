/*
 * Maps an NTLM auth config to a NetworkCredential, using an empty domain when none is set.
 */
using System.Net;
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class NtlmAuthHandler : INtlmAuthHandler
{
    public NetworkCredential? CreateCredentials(NtlmAuthConfig config)
    {
        return new NetworkCredential(
            config.Username,
            config.Password,
            config.Domain ?? ""
        );
    }
}
