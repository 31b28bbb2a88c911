/*
 * Maps MonitorAlert to MonitorAlerts, with AlertType and State stored as enum names and a required
 * JSON condition capped at 1000 characters. IsEnabled and CooldownMinutes get database defaults,
 * and each alert has a required link to its monitor that cascades on delete.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Monitoring.Infrastructure.Data.Configurations;

public class MonitorAlertConfiguration : IEntityTypeConfiguration<MonitorAlert>
{
    public void Configure(EntityTypeBuilder<MonitorAlert> builder)
    {
        builder.ToTable("MonitorAlerts");
        builder.HasKey(a => a.Id);

        builder.Property(a => a.OrganizationId).IsRequired();
        builder.Property(a => a.MonitorId).IsRequired();
        builder.Property(a => a.AlertType)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(30);
        builder.Property(a => a.ConditionJson)
            .IsRequired()
            .HasMaxLength(1000);
        builder.Property(a => a.IsEnabled).IsRequired().HasDefaultValue(true);
        builder.Property(a => a.CooldownMinutes).IsRequired().HasDefaultValue(30);
        builder.Property(a => a.State)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.HasIndex(a => a.PublicId).IsUnique();
        // One alert per (monitor, type)
        builder.HasIndex(a => new { a.MonitorId, a.AlertType })
            .IsUnique()
            .HasFilter("[IsEnabled] IS NOT NULL");
        builder.HasIndex(a => a.OrganizationId);

        // WithMany() gives Monitor no alert collection, and deleting a Monitor row makes the
        // database delete its alerts too.
        builder.HasOne(a => a.Monitor)
            .WithMany()
            .HasForeignKey(a => a.MonitorId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
