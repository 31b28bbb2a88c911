/*
 * Maps Folder to the Folders table as a tree. Each folder belongs to an API specification, may
 * have a parent folder, may sit on a branch, and is owned either by a spec version or by the spec
 * head. Two filtered unique indexes enforce sibling name uniqueness, and which one applies depends
 * on whether SpecVersionId is null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class FolderConfiguration : IEntityTypeConfiguration<Folder>
{
    public void Configure(EntityTypeBuilder<Folder> builder)
    {
        builder.ToTable("Folders");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(f => f.Id);

        builder.Property(f => f.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(f => f.Icon).HasMaxLength(50);
        // Rows inserted without a SortOrder get 0 from the database.
        builder.Property(f => f.SortOrder).HasDefaultValue(0);

        builder.HasIndex(f => f.PublicId).IsUnique();
        builder.HasIndex(f => f.ApiSpecificationId);
        builder.HasIndex(f => f.ParentFolderId);
        builder.HasIndex(f => f.SpecVersionId);
        // These composite indexes serve listing the children of one parent within a specification
        // or a version.
        builder.HasIndex(f => new { f.ApiSpecificationId, f.ParentFolderId });
        builder.HasIndex(f => new { f.SpecVersionId, f.ParentFolderId });
        // Unique (SpecVersionId, BranchId, ParentFolderId, Name).
        // Unique index scoped to version-owned rows (IsDeleted = 0 AND
        // SpecVersionId IS NOT NULL); spec-head rows use the
        // (ApiSpecificationId, ParentFolderId, Name) index below.
        builder.HasIndex(f => new { f.SpecVersionId, f.BranchId, f.ParentFolderId, f.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0 AND [SpecVersionId] IS NOT NULL");
        // The spec-head key has no BranchId, so live head folders with the same name and the same
        // parent conflict across branches. In a unique index the database treats null
        // ParentFolderId values as equal, so two root folders with the same name also conflict.
        builder.HasIndex(f => new { f.ApiSpecificationId, f.ParentFolderId, f.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0 AND [SpecVersionId] IS NULL");
        builder.HasIndex(f => f.BranchId);
        builder.HasIndex(f => f.SourceEntityId);

        builder.HasOne<SpecBranch>()
            .WithMany()
            .HasForeignKey(f => f.BranchId)
            .OnDelete(DeleteBehavior.NoAction);

        // Deleting a specification cascades to its folders, while the branch, parent and version
        // links use NoAction.
        builder.HasOne<ApiSpecification>()
            .WithMany()
            .HasForeignKey(f => f.ApiSpecificationId)
            .OnDelete(DeleteBehavior.Cascade);

        // With NoAction, deleting a folder that still has children is rejected until those
        // children are moved or removed.
        builder.HasOne<Folder>()
            .WithMany(f => f.ChildFolders)
            .HasForeignKey(f => f.ParentFolderId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(f => f.SpecVersionId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
