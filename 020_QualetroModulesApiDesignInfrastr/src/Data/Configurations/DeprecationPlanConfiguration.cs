/*
 * Maps deprecation plans to the DeprecationPlans table for EF Core on SQL Server. Each plan gets a
 * unique public id and a filtered uniqueness rule per entity. Phase-led indexes serve lookups,
 * several switches fall back to database defaults, and the optional successor endpoint is a link
 * that outlives the endpoint.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class DeprecationPlanConfiguration : IEntityTypeConfiguration<DeprecationPlan>
{
    public void Configure(EntityTypeBuilder<DeprecationPlan> builder)
    {
        builder.ToTable("DeprecationPlans");

        builder.HasKey(d => d.Id);

        builder.HasIndex(d => d.PublicId).IsUnique();

        // Partial unique: only one active plan per entity
        builder.HasIndex(d => new { d.EntityType, d.EntityId })
            .IsUnique()
            .HasFilter("[Phase] <> 4 AND [Phase] <> 3 AND [Phase] <> 6");

        // Rows whose Phase is 3, 4 or 6 fall outside the filtered unique index above, so any
        // number of them may share one EntityType and EntityId. These two indexes lead with
        // organisation or project, so per-scope phase queries can seek.
        builder.HasIndex(d => new { d.OrganizationId, d.Phase });
        builder.HasIndex(d => new { d.ProjectId, d.Phase });

        builder.Property(d => d.EntityType).IsRequired().HasMaxLength(20);
        // A length above 4000 makes the SQL Server provider map MigrationGuide to nvarchar(max).
        builder.Property(d => d.MigrationGuide).HasMaxLength(10000);
        builder.Property(d => d.Phase).IsRequired();

        builder.Property(d => d.AnnouncedAt).IsRequired();
        builder.Property(d => d.SunsetAt).IsRequired();

        // SuccessorEndpoint FK (non-cascading: no navigation collection)
        builder.HasOne(d => d.SuccessorEndpoint)
            .WithMany()
            .HasForeignKey(d => d.SuccessorEndpointId)
            .OnDelete(DeleteBehavior.SetNull);

        // Rate limiting
        builder.Property(d => d.EnableRateLimiting).IsRequired().HasDefaultValue(true);
        // The database writes 50 only when EF leaves the column out of the INSERT. EF does that
        // while the property still holds its CLR default of 0.
        builder.Property(d => d.RateLimitReductionPercent).IsRequired().HasDefaultValue(50);
        builder.Property(d => d.EnableWarningHeader).IsRequired().HasDefaultValue(true);

        // AutoShutdown properties
        builder.Property(d => d.AutoShutdown).IsRequired().HasDefaultValue(false);
        builder.Property(d => d.SoftShutdownDays).IsRequired().HasDefaultValue(0);

        // RejectionComment
        builder.Property(d => d.RejectionComment).HasMaxLength(2000);
    }
}
