/*
 * Maps SecuritySchemeComponent to the SecuritySchemeComponents table, capping the length of its
 * scheme fields and keeping flow settings as unbounded JSON text. Components are indexed by
 * tenant, public id, specification, version and ref path. A live component's name is unique within
 * its specification and version.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class SecuritySchemeComponentConfiguration : IEntityTypeConfiguration<SecuritySchemeComponent>
{
    public void Configure(EntityTypeBuilder<SecuritySchemeComponent> builder)
    {
        builder.ToTable("SecuritySchemeComponents");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(s => s.Id);

        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(s => s.Type)
            .IsRequired();

        builder.Property(s => s.Description)
            .HasMaxLength(2000);

        builder.Property(s => s.Scheme)
            .HasMaxLength(50);

        builder.Property(s => s.BearerFormat)
            .HasMaxLength(100);

        builder.Property(s => s.ApiKeyName)
            .HasMaxLength(200);

        builder.Property(s => s.OpenIdConnectUrl)
            .HasMaxLength(2000);

        // FlowsJson has no length cap, so a flows document of any size fits without truncation.
        builder.Property(s => s.FlowsJson)
            .HasColumnType("nvarchar(max)");

        builder.Property(s => s.RefPath)
            .HasMaxLength(500);

        builder.HasIndex(s => s.PublicId).IsUnique();
        builder.HasIndex(s => s.ApiSpecificationId);
        builder.HasIndex(s => s.SpecVersionId);
        builder.HasIndex(s => new { s.ApiSpecificationId, s.SpecVersionId });
        builder.HasIndex(s => s.RefPath);

        // The filter leaves soft-deleted rows out, so deleting a component frees its name for
        // reuse in the same spec and version.
        builder.HasIndex(s => new { s.ApiSpecificationId, s.SpecVersionId, s.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // SetNull keeps the component when its spec version is deleted and clears SpecVersionId,
        // so that column must be nullable.
        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(s => s.SpecVersionId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
