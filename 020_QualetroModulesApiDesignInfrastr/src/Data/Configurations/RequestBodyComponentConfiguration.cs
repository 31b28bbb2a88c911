/*
 * Maps reusable request body components to the RequestBodyComponents table. SchemaJson and Example
 * use unbounded nvarchar(max) columns, and the other text columns have fixed limits. Indexes
 * support lookups by organization, specification, version and RefPath.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class RequestBodyComponentConfiguration : IEntityTypeConfiguration<RequestBodyComponent>
{
    public void Configure(EntityTypeBuilder<RequestBodyComponent> builder)
    {
        builder.ToTable("RequestBodyComponents");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(r => r.Id);

        builder.Property(r => r.Name).IsRequired().HasMaxLength(200);
        builder.Property(r => r.Description).HasMaxLength(2000);
        builder.Property(r => r.Required).IsRequired();
        builder.Property(r => r.ContentType).IsRequired().HasMaxLength(100);
        builder.Property(r => r.SchemaJson).HasColumnType("nvarchar(max)");
        builder.Property(r => r.Example).HasColumnType("nvarchar(max)");
        builder.Property(r => r.RefPath).HasMaxLength(500);

        builder.HasIndex(r => r.PublicId).IsUnique();
        builder.HasIndex(r => r.ApiSpecificationId);
        builder.HasIndex(r => r.SpecVersionId);
        builder.HasIndex(r => new { r.ApiSpecificationId, r.SpecVersionId });
        builder.HasIndex(r => r.RefPath);

        // Names must be unique within one specification version, counting only rows with IsDeleted
        // 0. Soft-deleted rows fall outside the filtered index, so reusing a deleted body's name
        // succeeds.
        builder.HasIndex(r => new { r.ApiSpecificationId, r.SpecVersionId, r.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // SpecVersion is linked with no navigation property on either side. Deleting a version
        // sets SpecVersionId to null here instead of deleting the request body.
        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(r => r.SpecVersionId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(r => r.Schema)
            .WithMany()
            .HasForeignKey(r => r.SchemaId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
