using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Text;

namespace Qualetro.Modules.Projects.Domain.Entities;

/// <summary>
/// A project of one organization. The slug is unique within the organization among live projects;
/// deletion is soft, and a payment-driven lock makes the project read-only.
/// </summary>
public class Project : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string Name { get; private set; } = null!;
    public string Slug { get; private set; } = null!;
    public string? Description { get; private set; }
    public ProjectType Type { get; private set; } = ProjectType.Standard;

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// Set by the plan reconciliation when the organization holds more projects than its tier
    /// allows; LockedAt, LockedBy and LockedReason stay null while unlocked.
    /// </summary>
    public bool IsLocked { get; private set; }
    public DateTime? LockedAt { get; private set; }
    public long? LockedBy { get; private set; }
    public string? LockedReason { get; private set; }

    private readonly List<ProjectEnvironment> _environments = [];
    public ICollection<ProjectEnvironment> Environments => _environments;

    /// <summary>
    /// One settings row per project; null until created.
    /// </summary>
    public ProjectSettings? Settings { get; private set; }

    private Project() { }

    /// <summary>
    /// The slug is derived from the name, falling back to "project" when nothing usable remains.
    /// </summary>
    public static Project Create(long organizationId, string name, string? description)
        => CreateWithSlug(organizationId, name, SlugGenerator.Generate(name, "project"), description);

    /// <summary>
    /// Used when the derived slug is taken and the caller has probed a free one.
    /// </summary>
    public static Project CreateWithSlug(long organizationId, string name, string slug, string? description)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Project name is required.", nameof(name));

        return new Project
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Slug = slug,
            Description = description
        };
    }

    /// <summary>
    /// Null arguments leave the field unchanged; the slug is kept when the name changes.
    /// </summary>
    public void Update(string? name, string? description)
    {
        if (name is not null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Project name is required.", nameof(name));
            Name = name.Trim();
        }

        if (description is not null)
            Description = description;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    public void Lock(string reason, long? lockedBy = null)
    {
        IsLocked = true;
        LockedAt = DateTime.UtcNow;
        LockedBy = lockedBy;
        LockedReason = reason;
    }

    public void Unlock()
    {
        IsLocked = false;
        LockedAt = null;
        LockedBy = null;
        LockedReason = null;
    }
}
