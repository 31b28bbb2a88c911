/*
 * Maps MaintenanceWindow to the MaintenanceWindows table for EF Core. It sets the key, the
 * required and capped columns and a unique PublicId index. Three more indexes each pair one
 * nullable target id with EndsAt and use a SQL Server filter to skip soft-deleted rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Monitoring.Infrastructure.Data.Configurations;

public class MaintenanceWindowConfiguration : IEntityTypeConfiguration<MaintenanceWindow>
{
    public void Configure(EntityTypeBuilder<MaintenanceWindow> builder)
    {
        builder.ToTable("MaintenanceWindows");
        builder.HasKey(w => w.Id);

        builder.Property(w => w.OrganizationId).IsRequired();
        // Scope is stored as the enum member name, so renaming a member breaks existing rows, and
        // a member name longer than 20 characters will not fit the column.
        builder.Property(w => w.Scope)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);
        // All three target ids may be null, and nothing in this mapping requires any of them to be
        // set.
        builder.Property(w => w.MonitorId).IsRequired(false);
        builder.Property(w => w.EnvironmentId).IsRequired(false);
        builder.Property(w => w.ApiSpecId).IsRequired(false);
        builder.Property(w => w.Title).IsRequired().HasMaxLength(200);
        builder.Property(w => w.StartsAt).IsRequired();
        builder.Property(w => w.EndsAt).IsRequired();
        builder.Property(w => w.CronExpression).HasMaxLength(100);

        builder.HasIndex(w => w.PublicId).IsUnique();
        // Per-monitor lookups
        builder.HasIndex(w => new { w.MonitorId, w.EndsAt })
            .HasFilter("[IsDeleted] = 0");
        // Per-environment lookups
        builder.HasIndex(w => new { w.EnvironmentId, w.EndsAt })
            .HasFilter("[IsDeleted] = 0");
        // Per-spec lookups
        builder.HasIndex(w => new { w.ApiSpecId, w.EndsAt })
            .HasFilter("[IsDeleted] = 0");
    }
}
