/*
 * Auth0 settings under the section named by SectionName: sign-in domain and client, a separate
 * management API client and secret, connection and test callback URL.
 */
namespace Qualetro.Modules.Identity.Infrastructure.Configuration;

public class Auth0ManagementOptions
{
    public const string SectionName = "Auth0";

    public string Domain { get; init; }
    public string ManagementDomain { get; init; }
    public string ClientId { get; init; }
    public string ManagementApiClientId { get; init; }
    public string ManagementApiClientSecret { get; init; }
    public string Connection { get; init; }
    public string TestCallbackUrl { get; init; }
}
