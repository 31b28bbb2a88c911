/*
 * Maps per-day usage summaries of a deprecation plan, holding request and unique consumer counts
 * plus a JSON text of top consumers capped at 2000 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class DeprecationUsageLogConfiguration : IEntityTypeConfiguration<DeprecationUsageLog>
{
    public void Configure(EntityTypeBuilder<DeprecationUsageLog> builder)
    {
        builder.ToTable("DeprecationUsageLogs");

        builder.HasKey(l => l.Id);

        builder.HasIndex(l => l.PublicId).IsUnique();
        // Allows at most one summary per plan and Date, so a second insert for the same pair fails
        // with a unique-key violation.
        builder.HasIndex(l => new { l.DeprecationPlanId, l.Date }).IsUnique();
        builder.HasIndex(l => l.OrganizationId);

        builder.Property(l => l.Date).IsRequired();
        builder.Property(l => l.RequestCount).IsRequired();
        builder.Property(l => l.UniqueConsumerCount).IsRequired();
        builder.Property(l => l.TopConsumersJson).HasMaxLength(2000);

        // Restrict, unlike the cascade on usage entries, makes the database refuse to delete a
        // plan that still has summaries. They must be removed first.
        builder.HasOne<DeprecationPlan>()
            .WithMany()
            .HasForeignKey(l => l.DeprecationPlanId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
