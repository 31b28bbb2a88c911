/*
 * Maps individual usage records, each with a consumer identifier and a timestamp, to their own
 * table. They tie to a plan only through DeprecationPlanId, with no navigation property on either
 * side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class DeprecationUsageEntryConfiguration : IEntityTypeConfiguration<DeprecationUsageEntry>
{
    public void Configure(EntityTypeBuilder<DeprecationUsageEntry> builder)
    {
        builder.ToTable("DeprecationUsageEntries");

        builder.HasKey(e => e.Id);

        builder.HasIndex(e => e.PublicId).IsUnique();
        // The plan-plus-Timestamp index serves time-range reads within one plan, while the
        // Timestamp index serves ranges across all plans.
        builder.HasIndex(e => new { e.DeprecationPlanId, e.Timestamp });
        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.Timestamp);

        builder.Property(e => e.ConsumerIdentifier).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Timestamp).IsRequired();

        // Cascade lets the database delete a plan's entries along with the plan.
        builder.HasOne<DeprecationPlan>()
            .WithMany()
            .HasForeignKey(e => e.DeprecationPlanId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
