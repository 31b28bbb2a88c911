/*
 * Maps MonitorCheck to MonitorChecks, capping the error message and body hash lengths. The headers
 * JSON and body sample are left as unbounded nvarchar(max) SQL Server columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Monitoring.Infrastructure.Data.Configurations;

public class MonitorCheckConfiguration : IEntityTypeConfiguration<MonitorCheck>
{
    public void Configure(EntityTypeBuilder<MonitorCheck> builder)
    {
        builder.ToTable("MonitorChecks");
        builder.HasKey(c => c.Id);

        builder.Property(c => c.MonitorId).IsRequired();
        builder.Property(c => c.ExecutedAt).IsRequired();
        builder.Property(c => c.IsSuccess).IsRequired();
        builder.Property(c => c.ErrorMessage).HasMaxLength(2000);
        builder.Property(c => c.ResponseTimeMs).IsRequired();
        builder.Property(c => c.ResponseBodyHash).HasMaxLength(128);
        builder.Property(c => c.ResponseHeadersJson).HasColumnType("nvarchar(max)");
        builder.Property(c => c.ResponseBodySample).HasColumnType("nvarchar(max)");

        builder.HasIndex(c => c.PublicId).IsUnique();
        // MonitorId ascending with ExecutedAt descending lets a monitor's newest checks be read
        // first, straight from the index.
        builder.HasIndex(c => new { c.MonitorId, c.ExecutedAt })
            .IsDescending(false, true);
        // This separate ExecutedAt index serves queries by time across all monitors.
        builder.HasIndex(c => c.ExecutedAt);
        builder.HasIndex(c => c.OrganizationId);
    }
}
