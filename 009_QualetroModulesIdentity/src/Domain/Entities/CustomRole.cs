using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// An organization-defined role: a named set of permission strings (see
/// <see cref="Qualetro.Shared.Authorization.Permissions"/>) given to members whose role is Custom.
/// </summary>
public class CustomRole : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public string? Color { get; private set; }
    public List<string> Permissions { get; private set; } = new();

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private CustomRole() { }

    public static CustomRole Create(
        long organizationId,
        string name,
        string? description,
        string? color,
        IEnumerable<string> permissions)
    {
        return new CustomRole
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Description = description,
            Color = color,
            Permissions = permissions.Distinct().ToList(),
        };
    }

    /// <summary>Each argument left null keeps the current value.</summary>
    public void Update(string? name, string? description, string? color)
    {
        if (name is not null) Name = name.Trim();
        if (description is not null) Description = description;
        if (color is not null) Color = color;
    }

    /// <summary>Replaces the permission set; null keeps it.</summary>
    public void UpdatePermissions(IEnumerable<string>? permissions)
    {
        if (permissions is not null)
        {
            Permissions = permissions.Distinct().ToList();
        }
    }

    public void Delete(long? userId = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = userId;
    }
}
