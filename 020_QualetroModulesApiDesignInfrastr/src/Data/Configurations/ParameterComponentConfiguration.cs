/*
 * Maps reusable parameter components to the ParameterComponents table, with length limits on the
 * text columns and indexes on the lookup columns. Each parameter can link to a spec version and to
 * a schema; deleting either keeps the parameter and sets that reference to null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class ParameterComponentConfiguration : IEntityTypeConfiguration<ParameterComponent>
{
    public void Configure(EntityTypeBuilder<ParameterComponent> builder)
    {
        builder.ToTable("ParameterComponents");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(p => p.Id);

        builder.Property(p => p.Name).IsRequired().HasMaxLength(200);
        builder.Property(p => p.In).IsRequired();
        builder.Property(p => p.Description).HasMaxLength(2000);
        builder.Property(p => p.SchemaType).IsRequired();
        builder.Property(p => p.SchemaFormat).HasMaxLength(50);
        builder.Property(p => p.Example).HasMaxLength(1000);
        builder.Property(p => p.DefaultValue).HasMaxLength(1000);
        builder.Property(p => p.RefPath).HasMaxLength(500);

        builder.HasIndex(p => p.PublicId).IsUnique();
        builder.HasIndex(p => p.ApiSpecificationId);
        builder.HasIndex(p => p.SpecVersionId);
        builder.HasIndex(p => new { p.ApiSpecificationId, p.SpecVersionId });
        builder.HasIndex(p => p.RefPath);

        // Only rows with IsDeleted 0 are checked, so a soft-deleted parameter does not block a new
        // one with the same key. Within one specification and version, two parameters may share a
        // Name if their In values differ, but the same Name and In pair may appear only once.
        builder.HasIndex(p => new { p.ApiSpecificationId, p.SpecVersionId, p.Name, p.In })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // SpecVersion is linked with no navigation property on either side, so the foreign key is
        // the only link between them.
        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(p => p.SpecVersionId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(p => p.Schema)
            .WithMany()
            .HasForeignKey(p => p.SchemaId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
