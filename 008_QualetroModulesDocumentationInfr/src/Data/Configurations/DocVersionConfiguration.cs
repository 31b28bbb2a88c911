/*
 * Maps DocVersion to the DocVersions table for Entity Framework Core, with enum columns stored as
 * names, version numbers unique per documentation among rows not soft-deleted, a self-reference to
 * the version it was cloned from, and five child collections deleted along with their version.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Configurations;

public class DocVersionConfiguration : IEntityTypeConfiguration<DocVersion>
{
    public void Configure(EntityTypeBuilder<DocVersion> builder)
    {
        builder.ToTable("DocVersions");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(v => v.Id);

        builder.Property(v => v.VersionNumber)
            .IsRequired();

        // Status and Visibility are saved as enum member names rather than integers, so renaming a
        // member breaks reading existing rows, and every name must fit in 20 characters.
        builder.Property(v => v.Status)
            .HasConversion<string>()
            .HasMaxLength(20)
            .IsRequired();

        builder.Property(v => v.Visibility)
            .HasConversion<string>()
            .HasMaxLength(20)
            .IsRequired();

        // nvarchar(max) removes the length limit on the search text, but SQL Server cannot use
        // such a column as an index key.
        builder.Property(v => v.SearchIndex)
            .HasColumnType("nvarchar(max)");

        builder.Property(v => v.ApprovedAt);
        builder.Property(v => v.ApprovedBy);

        // Indexes
        builder.HasIndex(v => v.DocumentationId)
            .HasDatabaseName("IX_DocVersions_DocumentationId");

        // The filter skips soft-deleted rows, so a deleted version 3 does not block a new version
        // 3 for the same documentation, while two live version 3 rows are refused by the database.
        builder.HasIndex(v => new { v.DocumentationId, v.VersionNumber })
            .IsUnique()
            .HasDatabaseName("IX_DocVersions_DocumentationId_VersionNumber")
            .HasFilter("[IsDeleted] = 0");

        // Self-ref FK – no cascade to avoid multiple cascade paths
        builder.HasOne<DocVersion>()
            .WithMany()
            .HasForeignKey(v => v.ClonedFromVersionId)
            .OnDelete(DeleteBehavior.NoAction);

        // Child collections – cascade with the version
        builder.HasMany(v => v.Pages)
            .WithOne()
            .HasForeignKey(p => p.DocVersionId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(v => v.Folders)
            .WithOne()
            .HasForeignKey(f => f.DocVersionId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(v => v.TreeItems)
            .WithOne()
            .HasForeignKey(t => t.DocVersionId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(v => v.SpecSnapshots)
            .WithOne()
            .HasForeignKey(s => s.DocVersionId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(v => v.Snippets)
            .WithOne()
            .HasForeignKey(s => s.DocVersionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
