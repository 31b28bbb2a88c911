/*
 * Maps Schema to the Schemas table. Each schema stores its JSON schema text and belongs to an API
 * specification, and optionally to a spec version and a branch. Filtered indexes ignore
 * soft-deleted rows, so names stay unique only among live schemas, and a covering index serves the
 * main-branch catalog listing. The database rejects deleting a branch while schemas still
 * reference it, whereas deleting a version keeps its schemas with a NULL version.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class SchemaConfiguration : IEntityTypeConfiguration<Schema>
{
    public void Configure(EntityTypeBuilder<Schema> builder)
    {
        builder.ToTable("Schemas");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(s => s.Id);

        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(500);

        builder.Property(s => s.Description)
            .HasMaxLength(2000);

        // nvarchar(max) leaves the JSON text unbounded, unlike the length-capped name and
        // description columns.
        builder.Property(s => s.JsonSchema)
            .IsRequired()
            .HasColumnType("nvarchar(max)");

        builder.Property(s => s.SearchablePropertyNames)
            .HasColumnType("nvarchar(max)");

        builder.Property(s => s.RefPath)
            .HasMaxLength(500);

        builder.Property(s => s.StructureHash)
            .HasMaxLength(80);

        builder.HasIndex(s => s.PublicId).IsUnique();
        builder.HasIndex(s => s.ApiSpecificationId);
        builder.HasIndex(s => s.SpecVersionId);
        builder.HasIndex(s => new { s.ApiSpecificationId, s.SpecVersionId });
        builder.HasIndex(s => s.RefPath);
        builder.HasIndex(s => s.CreatedAt);

        // Uniqueness covers spec, version, branch and name only while IsDeleted is 0, so a
        // soft-deleted schema frees its name. SQL Server treats NULLs as equal in a unique index,
        // so two live schemas named Pet in the same spec, both with NULL version and branch, still
        // collide.
        builder.HasIndex(s => new { s.ApiSpecificationId, s.SpecVersionId, s.BranchId, s.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Covering index for the list composite.
        // One index seek on the main-branch filter + index-only scan emits
        // every column the catalog projection needs.
        builder.HasIndex(s => new { s.OrganizationId, s.ApiSpecificationId, s.SpecVersionId })
            .IncludeProperties(s => new
            {
                s.PublicId,
                s.Name,
                s.Description,
                s.RefPath,
                s.StructureHash,
                s.PropertyCount,
                s.Kind
            })
            .HasFilter("[IsDeleted] = 0 AND [BranchId] IS NULL")
            .HasDatabaseName("IX_Schemas_ProjectOverview");

        // Single-column indexes let rows be found by branch or by source entity without going
        // through the composite keys above.
        builder.HasIndex(s => s.BranchId);
        builder.HasIndex(s => s.SourceEntityId);

        // NoAction on Branch; SetNull on SpecVersion.
        builder.HasOne<SpecBranch>()
            .WithMany()
            .HasForeignKey(s => s.BranchId)
            .OnDelete(DeleteBehavior.NoAction);

        // SetNull clears SpecVersionId instead of deleting the schema when its version is removed.
        // The row then counts under a NULL version in the indexes above.
        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(s => s.SpecVersionId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
