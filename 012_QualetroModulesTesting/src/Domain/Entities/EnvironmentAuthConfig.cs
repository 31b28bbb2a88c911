using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// The auth config of one environment (at most one per environment), stored as serialized,
/// encrypted JSON.
/// </summary>
public class EnvironmentAuthConfig : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long EnvironmentId { get; private set; }
    public string AuthConfigJson { get; private set; } = null!;

    private EnvironmentAuthConfig() { } // EF Core constructor

    public static EnvironmentAuthConfig Create(long environmentId, string authConfigJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(authConfigJson);

        return new EnvironmentAuthConfig
        {
            EnvironmentId = environmentId,
            AuthConfigJson = authConfigJson
        };
    }

    public void UpdateConfig(string authConfigJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(authConfigJson);
        AuthConfigJson = authConfigJson;
    }
}
