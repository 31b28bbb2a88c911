using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// One permission granted to an <see cref="ApiKey"/>; with a ProjectId it holds only in that
/// project.
/// </summary>
public class ApiKeyScope : Entity
{
    public long ApiKeyId { get; private set; }
    public string Permission { get; private set; } = null!;
    public long? ProjectId { get; private set; }

    private ApiKeyScope() { }

    public static ApiKeyScope Create(long apiKeyId, string permission, long? projectId)
    {
        return new ApiKeyScope { ApiKeyId = apiKeyId, Permission = permission, ProjectId = projectId };
    }
}
