/*
 * Models a folder in a project's test-suite tree. Each folder may point to a parent folder, holds
 * a sort position, and keeps child folders and suites appended through assembly-internal methods.
 * Names must be non-blank and at most 100 characters, and are stored trimmed.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

public class TestSuiteFolder : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Icon { get; private set; }
    public long? ParentFolderId { get; private set; }
    public int SortOrder { get; private set; }

    // Navigation properties
    private readonly List<TestSuiteFolder> _childFolders = new();
    public IReadOnlyCollection<TestSuiteFolder> ChildFolders => _childFolders.AsReadOnly();

    private readonly List<TestSuite> _testSuites = new();
    public IReadOnlyCollection<TestSuite> TestSuites => _testSuites.AsReadOnly();

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private TestSuiteFolder() { } // EF Core constructor

    public static TestSuiteFolder Create(
        long projectId,
        string name,
        string? icon = null,
        long? parentFolderId = null,
        int sortOrder = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The length is measured before trimming, so a 98-character name padded with three spaces
        // is rejected even though the trimmed form would fit.
        if (name.Length > 100)
            throw new ArgumentException("Folder name cannot exceed 100 characters.", nameof(name));

        // A whitespace-only icon is stored here as an empty string, whereas Update turns the same
        // input into null.
        return new TestSuiteFolder
        {
            ProjectId = projectId,
            Name = name.Trim(),
            Icon = icon?.Trim(),
            ParentFolderId = parentFolderId,
            SortOrder = sortOrder
        };
    }

    public void Update(string? name, string? icon)
    {
        // A null argument means leave that field unchanged, so the name and the icon can be
        // updated independently.
        if (name != null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            if (name.Length > 100)
                throw new ArgumentException("Folder name cannot exceed 100 characters.", nameof(name));
            Name = name.Trim();
        }

        // A blank icon clears the field to null; a non-blank one is stored trimmed.
        if (icon != null)
            Icon = string.IsNullOrWhiteSpace(icon) ? null : icon.Trim();
    }

    /// <summary>
    /// Passing null clears the parent link.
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

    internal void AddChildFolder(TestSuiteFolder childFolder)
    {
        _childFolders.Add(childFolder);
    }

    internal void AddTestSuite(TestSuite testSuite)
    {
        _testSuites.Add(testSuite);
    }
}
