/*
 * Maps ScenarioFolder to the ScenarioFolders table as a tree inside a project, where
 * ParentFolderId points to the parent and ChildFolders lists the children. Indexes serve lookups
 * by project and by parent, sibling ordering by SortOrder, and unique names among siblings whose
 * IsDeleted is 0. The parent link uses NoAction on delete, so the database refuses to delete a
 * folder while child rows still reference it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class ScenarioFolderConfiguration : IEntityTypeConfiguration<ScenarioFolder>
{
    public void Configure(EntityTypeBuilder<ScenarioFolder> builder)
    {
        builder.ToTable("ScenarioFolders");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(f => f.Id);

        builder.Property(f => f.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(f => f.Icon)
            .HasMaxLength(50);

        // Siblings left at the default 0 tie, since the ordering index is not unique.
        builder.Property(f => f.SortOrder)
            .HasDefaultValue(0);

        builder.HasIndex(f => f.PublicId)
            .IsUnique();

        // Query folders by project
        builder.HasIndex(f => f.ProjectId);

        // Query child folders by parent
        builder.HasIndex(f => f.ParentFolderId);

        // Ordered retrieval
        builder.HasIndex(f => new { f.ProjectId, f.ParentFolderId, f.SortOrder });

        // Enforce unique folder name per project+parent (only among active folders)
        builder.HasIndex(f => new { f.ProjectId, f.ParentFolderId, f.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Self-referential hierarchy
        builder.HasOne<ScenarioFolder>()
            .WithMany(f => f.ChildFolders)
            .HasForeignKey(f => f.ParentFolderId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
