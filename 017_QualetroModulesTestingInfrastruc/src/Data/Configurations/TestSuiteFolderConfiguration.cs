using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

/// <summary>
/// Maps suite folders as a tree; sibling names are unique within the same parent among rows not
/// soft-deleted.
/// </summary>
public class TestSuiteFolderConfiguration : IEntityTypeConfiguration<TestSuiteFolder>
{
    public void Configure(EntityTypeBuilder<TestSuiteFolder> builder)
    {
        builder.ToTable("TestSuiteFolders");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(f => f.Id);

        // Folder names are capped at 100, shorter than suite names at 200.
        builder.Property(f => f.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(f => f.Icon)
            .HasMaxLength(50);

        builder.Property(f => f.SortOrder)
            .HasDefaultValue(0);

        // PublicId — cross-module identifier
        builder.HasIndex(f => f.PublicId)
            .IsUnique();

        // ProjectId index
        builder.HasIndex(f => f.ProjectId);

        // ParentFolderId index
        builder.HasIndex(f => f.ParentFolderId);

        // Composite index covering the sidebar tree query pattern:
        // (ProjectId, ParentFolderId, SortOrder)
        builder.HasIndex(f => new { f.ProjectId, f.ParentFolderId, f.SortOrder });

        // Unique filtered index for (ProjectId, ParentFolderId, Name) — active records only
        builder.HasIndex(f => new { f.ProjectId, f.ParentFolderId, f.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Self-referencing FK for tree structure via the ChildFolders collection
        builder.HasOne<TestSuiteFolder>()
            .WithMany(f => f.ChildFolders)
            .HasForeignKey(f => f.ParentFolderId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
