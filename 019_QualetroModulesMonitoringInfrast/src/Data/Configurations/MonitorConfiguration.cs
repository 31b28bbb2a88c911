/*
 * Maps the Monitor entity to the Monitors table: the request settings (URL, method, headers,
 * body), the scheduling and timeout values, and the health state columns, most of them with
 * database defaults. Every index except the unique PublicId one ignores soft-deleted rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Data.Configurations;

public class MonitorConfiguration : IEntityTypeConfiguration<Monitor>
{
    public void Configure(EntityTypeBuilder<Monitor> builder)
    {
        builder.ToTable("Monitors");
        builder.HasKey(m => m.Id);

        builder.Property(m => m.Name).IsRequired().HasMaxLength(200);
        builder.Property(m => m.TargetUrl).IsRequired().HasMaxLength(2000);
        builder.Property(m => m.HttpMethod).IsRequired().HasMaxLength(10);
        builder.Property(m => m.Headers).HasColumnType("nvarchar(max)");
        builder.Property(m => m.RequestBody).HasColumnType("nvarchar(max)");
        builder.Property(m => m.IntervalSeconds).IsRequired();
        // The database defaults are a 30-second timeout, enabled, expected status 200 and region
        // "default", and they apply when an insert leaves the column out.
        builder.Property(m => m.TimeoutSeconds).IsRequired().HasDefaultValue(30);
        builder.Property(m => m.IsEnabled).IsRequired().HasDefaultValue(true);
        builder.Property(m => m.ExpectedStatusCode).IsRequired().HasDefaultValue(200);
        builder.Property(m => m.Region).IsRequired().HasMaxLength(50).HasDefaultValue("default");
        builder.Property(m => m.HangfireJobId).HasMaxLength(200);
        // Stored as the enum name and defaults to Warn; renaming the enum member breaks
        // existing rows.
        builder.Property(m => m.SchemaValidationMode)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasDefaultValue(Domain.Enums.SchemaValidationMode.Warn);
        // IncidentThreshold defaults to 3 and ConsecutiveFailures to 0, so a new monitor starts
        // with no failure streak.
        builder.Property(m => m.IncidentThreshold).IsRequired().HasDefaultValue(3);
        builder.Property(m => m.UseCustomAlerts).IsRequired().HasDefaultValue(false);
        builder.Property(m => m.ConsecutiveFailures).IsRequired().HasDefaultValue(0);
        // CurrentStatus is stored as its enum name in up to 32 characters and starts as Unknown.
        builder.Property(m => m.CurrentStatus)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(32)
            .HasDefaultValue(Domain.Enums.MonitorStatus.Unknown);

        builder.HasIndex(m => m.PublicId).IsUnique();
        builder.HasIndex(m => m.ProjectId).HasFilter("[IsDeleted] = 0");
        builder.HasIndex(m => m.OrganizationId).HasFilter("[IsDeleted] = 0");
        // Name is unique per project only among non-deleted monitors, so the name of a
        // soft-deleted monitor can be used again.
        builder.HasIndex(m => new { m.ProjectId, m.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");
        builder.HasIndex(m => new { m.ProjectId, m.IsEnabled })
            .HasFilter("[IsDeleted] = 0")
            .HasDatabaseName("IX_Monitors_Project_Enabled_Active");
    }
}
