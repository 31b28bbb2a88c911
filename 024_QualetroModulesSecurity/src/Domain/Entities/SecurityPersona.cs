using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Security.Domain.Entities;

/// <summary>
/// A named identity the scanners act as. Its auth config is stored encrypted, in the auth-config
/// form of the Testing module, and is only ever shown masked.
/// </summary>
public class SecurityPersona : AuditableEntity, ITenantEntity, ISoftDeletable
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string EncryptedAuthConfigJson { get; private set; } = "{}";
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }

    private SecurityPersona() { }

    public static SecurityPersona Create(long organizationId, long projectId, long creatorUserId)
    {
        var persona = new SecurityPersona { OrganizationId = organizationId, ProjectId = projectId };
        persona.SetCreated(creatorUserId);
        return persona;
    }

    public void Update(string name, string? description, string encryptedAuthConfigJson)
    {
        Name = name;
        Description = description;
        EncryptedAuthConfigJson = encryptedAuthConfigJson;
    }

    public void Delete(long userId)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        SetModified(userId);
    }
}
