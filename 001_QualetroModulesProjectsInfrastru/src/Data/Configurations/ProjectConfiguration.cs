namespace Qualetro.Modules.Projects.Infrastructure.Data.Configurations;

using Qualetro.Modules.Projects.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// EF Core fluent configuration for `Project`.
/// </summary>
/// <remarks>
/// `OrganizationId` is not declared as a navigation; it is a plain column.
/// </remarks>
public class ProjectConfiguration : IEntityTypeConfiguration<Project>
{
    /// <summary>
    /// Slug uniqueness depends on the IsDeleted filter below, so a soft-deleted project's slug can
    /// be taken again.
    /// </summary>
    public void Configure(EntityTypeBuilder<Project> builder)
    {
        builder.ToTable("Projects");

        builder.HasKey(p => p.Id);

        builder.Property(p => p.Name).IsRequired().HasMaxLength(200);
        builder.Property(p => p.Slug).IsRequired().HasMaxLength(200);
        builder.Property(p => p.Description).HasMaxLength(2000);

        // Slugs are unique WITHIN an organization while the project is alive.
        // Soft-deleted projects keep their slug but don't
        // block a new project from claiming the same slug.
        builder.HasIndex(p => new { p.OrganizationId, p.Slug })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        builder.HasIndex(p => p.PublicId).IsUnique();
        builder.HasIndex(p => p.OrganizationId);

        // Named index on organization and deletion state, for listing an organization's live or
        // deleted projects.
        builder.HasIndex(p => new { p.OrganizationId, p.IsDeleted })
            .HasDatabaseName("IX_Projects_OrganizationId_IsDeleted");

        // Deleting a project deletes its environments, and through those their variables.
        builder.HasMany(p => p.Environments)
            .WithOne(e => e.Project)
            .HasForeignKey(e => e.ProjectId)
            .OnDelete(DeleteBehavior.Cascade);

        // Payment-driven project lock. `IsLocked` defaults false; the partial
        // index holds only locked rows.
        builder.Property(p => p.IsLocked).IsRequired().HasDefaultValue(false);
        builder.Property(p => p.LockedAt).IsRequired(false);
        builder.Property(p => p.LockedBy).IsRequired(false);
        // LockedAt, LockedBy and LockedReason are all nullable, so an unlocked project leaves them
        // empty.
        builder.Property(p => p.LockedReason).IsRequired(false).HasMaxLength(100);

        // Filtered on IsLocked = 1, so the index holds only locked projects and unlocked ones add
        // no entries.
        builder.HasIndex(p => new { p.OrganizationId, p.IsLocked })
            .HasDatabaseName("IX_Projects_OrganizationId_IsLocked")
            .HasFilter("[IsLocked] = 1");
    }
}
