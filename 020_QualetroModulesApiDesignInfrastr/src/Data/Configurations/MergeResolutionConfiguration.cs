/*
 * Maps MergeResolution to the MergeResolutions table. Each row stores, for one branch, an entity
 * type, entity PublicId, field, resolution type and optional unbounded custom value. All of a
 * branch's rows are removed when their SpecBranch is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class MergeResolutionConfiguration : IEntityTypeConfiguration<MergeResolution>
{
    public void Configure(EntityTypeBuilder<MergeResolution> builder)
    {
        builder.ToTable("MergeResolutions");
        builder.HasIndex(x => x.OrganizationId); 
        builder.HasKey(r => r.Id);

        builder.Property(r => r.EntityType)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(r => r.EntityPublicId)
            .IsRequired();

        builder.Property(r => r.Field)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(r => r.ResolutionType)
            .IsRequired();

        builder.Property(r => r.CustomValue)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.CreatedAt)
            .IsRequired();

        builder.HasIndex(r => r.PublicId).IsUnique();
        // BranchId is indexed on its own with no uniqueness, so the schema accepts several
        // resolutions for the same entity and field on one branch.
        builder.HasIndex(r => r.BranchId);

        builder.HasOne<SpecBranch>()
            .WithMany()
            .HasForeignKey(r => r.BranchId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
