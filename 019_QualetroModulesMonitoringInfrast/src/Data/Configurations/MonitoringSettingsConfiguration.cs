/*
 * Maps MonitoringSettings to the MonitoringSettings table, which holds project-level defaults,
 * each column with a database default value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Monitoring.Infrastructure.Data.Configurations;

public class MonitoringSettingsConfiguration : IEntityTypeConfiguration<MonitoringSettings>
{
    public void Configure(EntityTypeBuilder<MonitoringSettings> builder)
    {
        builder.ToTable("MonitoringSettings");
        builder.HasKey(s => s.Id);

        // This unique index has no filter, so it allows at most one settings row per project.
        builder.HasIndex(s => s.ProjectId).IsUnique();
        builder.HasIndex(s => s.OrganizationId);

        // The defaults are 30 days of retention, checks every 300 seconds (5 minutes), a 30-second
        // timeout and an incident threshold of 3.
        builder.Property(s => s.RetentionDays).IsRequired().HasDefaultValue(30);
        builder.Property(s => s.DefaultCheckIntervalSeconds).IsRequired().HasDefaultValue(300);
        builder.Property(s => s.DefaultTimeoutSeconds).IsRequired().HasDefaultValue(30);
        builder.Property(s => s.DefaultIncidentThreshold).IsRequired().HasDefaultValue(3);
        // As on Monitor, the schema validation default is stored as the enum name and starts at
        // Warn.
        builder.Property(s => s.DefaultSchemaValidationMode)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasDefaultValue(Domain.Enums.SchemaValidationMode.Warn);
        builder.Property(s => s.AutoCreateMonitorsOnSpecPublish)
            .IsRequired()
            .HasDefaultValue(false);
    }
}
