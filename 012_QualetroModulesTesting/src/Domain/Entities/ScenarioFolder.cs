using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Folder tree node for scenarios; ParentFolderId null means a root folder.
/// </summary>
public class ScenarioFolder : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Icon { get; private set; }
    public long? ParentFolderId { get; private set; }
    public int SortOrder { get; private set; }

    // Navigation properties
    private readonly List<ScenarioFolder> _childFolders = new();
    public IReadOnlyCollection<ScenarioFolder> ChildFolders => _childFolders.AsReadOnly();
    private readonly List<TestScenario> _scenarios = new();
    public IReadOnlyCollection<TestScenario> Scenarios => _scenarios.AsReadOnly();

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private ScenarioFolder() { } // EF Core constructor

    public static ScenarioFolder Create(
        long projectId,
        string name,
        string? icon = null,
        long? parentFolderId = null,
        int sortOrder = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The 100-character limit is checked before trimming, so leading and trailing spaces count
        // toward it.
        if (name.Length > 100)
            throw new ArgumentException("Folder name cannot exceed 100 characters.", nameof(name));

        // Create keeps a blank icon as an empty string after trimming, while Update turns a blank
        // icon into null.
        return new ScenarioFolder
        {
            ProjectId = projectId,
            Name = name.Trim(),
            Icon = icon?.Trim(),
            ParentFolderId = parentFolderId,
            SortOrder = sortOrder
        };
    }

    /// <summary>
    /// Null arguments mean leave unchanged; a blank icon clears it.
    /// </summary>
    public void Update(string? name, string? icon)
    {
        // Null keeps the current name, but an empty or blank string throws rather than being
        // ignored.
        if (name != null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            if (name.Length > 100)
                throw new ArgumentException("Folder name cannot exceed 100 characters.", nameof(name));
            Name = name.Trim();
        }

        if (icon != null)
            Icon = string.IsNullOrWhiteSpace(icon) ? null : icon.Trim();
    }

    /// <summary>
    /// Null makes this folder a root folder.
    /// </summary>
    public void MoveTo(long? parentFolderId)
    {
        ParentFolderId = parentFolderId;
    }

    public void UpdateSortOrder(int sortOrder)
    {
        SortOrder = sortOrder;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
