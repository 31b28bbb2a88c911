/*
 * Maps reusable response components to the ResponseComponents table, following the request body
 * mapping. It adds a Headers column capped at 4000 characters, and SchemaJson and Example are
 * unbounded nvarchar(max) columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class ResponseComponentConfiguration : IEntityTypeConfiguration<ResponseComponent>
{
    public void Configure(EntityTypeBuilder<ResponseComponent> builder)
    {
        builder.ToTable("ResponseComponents");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(r => r.Id);

        builder.Property(r => r.Name).IsRequired().HasMaxLength(200);
        builder.Property(r => r.Description).HasMaxLength(2000);
        builder.Property(r => r.ContentType).IsRequired().HasMaxLength(100);
        builder.Property(r => r.SchemaJson).HasColumnType("nvarchar(max)");
        builder.Property(r => r.Headers).HasMaxLength(4000);
        builder.Property(r => r.Example).HasColumnType("nvarchar(max)");
        builder.Property(r => r.RefPath).HasMaxLength(500);

        builder.HasIndex(r => r.PublicId).IsUnique();
        builder.HasIndex(r => r.ApiSpecificationId);
        builder.HasIndex(r => r.SpecVersionId);
        builder.HasIndex(r => new { r.ApiSpecificationId, r.SpecVersionId });
        builder.HasIndex(r => r.RefPath);

        // The index only covers rows with IsDeleted 0, so among live rows each Name appears once
        // per specification and version. Soft-deleted responses keep their names without blocking
        // new ones.
        builder.HasIndex(r => new { r.ApiSpecificationId, r.SpecVersionId, r.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(r => r.SpecVersionId)
            .OnDelete(DeleteBehavior.SetNull);

        // The Schema link is one-way: deleting the referenced schema sets SchemaId to null and
        // keeps the response, and the schema has no collection of responses.
        builder.HasOne(r => r.Schema)
            .WithMany()
            .HasForeignKey(r => r.SchemaId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
