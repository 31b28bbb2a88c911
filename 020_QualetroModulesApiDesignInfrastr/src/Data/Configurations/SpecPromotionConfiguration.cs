using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="SpecPromotion"/>. The composite index covers the
/// two hot queries: "list history for an env" (EnvironmentId + ApiSpecificationId)
/// and "chronological history for a spec per env" (+ PromotedAt).
/// </summary>
public class SpecPromotionConfiguration : IEntityTypeConfiguration<SpecPromotion>
{
    public void Configure(EntityTypeBuilder<SpecPromotion> builder)
    {
        builder.ToTable("SpecPromotions");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.VersionNumber).IsRequired().HasMaxLength(50);
        // Stored as its integer value, so reordering or renumbering enum members changes the
        // meaning of existing rows.
        builder.Property(e => e.Source).IsRequired().HasConversion<int>();
        builder.Property(e => e.OpenApiSnapshot).HasColumnType("nvarchar(max)");
        builder.Property(e => e.PromotedAt).IsRequired();

        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.PublicId).IsUnique();
        // Column order matters: filters on EnvironmentId alone or with ApiSpecificationId can use
        // this index, and PromotedAt then gives ordering within that pair.
        builder.HasIndex(e => new { e.EnvironmentId, e.ApiSpecificationId, e.PromotedAt });
        // SpecVersionId gets an index but no relationship here, so deleting a version does not
        // touch its promotion rows.
        builder.HasIndex(e => e.SpecVersionId);

        // Deleting a spec removes its promotion history.
        builder.HasOne<ApiSpecification>()
            .WithMany()
            .HasForeignKey(e => e.ApiSpecificationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
