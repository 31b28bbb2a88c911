using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// Configures the SharedSchema catalog.
///
/// Name uniqueness is partial (filtered to undeleted rows) so a library
/// admin can re-create a deleted schema by name without colliding with the
/// soft-deleted row.
/// </summary>
public class SharedSchemaConfiguration : IEntityTypeConfiguration<SharedSchema>
{
    public void Configure(EntityTypeBuilder<SharedSchema> builder)
    {
        builder.ToTable("SharedSchemas");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(s => s.Id);

        // 500 characters here versus 200 for SharedResponse.Name; the two catalogs differ in name
        // length.
        builder.Property(s => s.Name).IsRequired().HasMaxLength(500);
        builder.Property(s => s.Description).HasMaxLength(2000);

        builder.Property(s => s.JsonSchema)
            .HasColumnType("nvarchar(max)")
            .IsRequired();

        builder.Property(s => s.RefPath).HasMaxLength(500);

        builder.Property(s => s.Version)
            .IsRequired()
            .HasDefaultValue(1);

        builder.HasIndex(s => s.PublicId).IsUnique();
        builder.HasIndex(s => s.ComponentLibraryId);

        // Depends on an IsDeleted column being mapped on the entity; the filter text refers to it
        // by name.
        builder.HasIndex(s => new { s.ComponentLibraryId, s.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Cascading from the library is stopped by any SharedComponentUsages row still referencing
        // one of these schemas.
        builder.HasOne<ComponentLibrary>()
            .WithMany()
            .HasForeignKey(s => s.ComponentLibraryId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
