using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Security.Domain.Entities;

namespace Qualetro.Modules.Security.Infrastructure.Data.Configurations;

public class ScanRunConfiguration : IEntityTypeConfiguration<ScanRun>
{
    public void Configure(EntityTypeBuilder<ScanRun> builder)
    {
        builder.ToTable("ScanRuns");
        builder.HasKey(r => r.Id);
        builder.HasIndex(r => new { r.ProjectId, r.ScanProfileId });
        builder.Property(r => r.Status).HasConversion<string>().HasMaxLength(20);
        builder.Property(r => r.Trigger).HasConversion<string>().HasMaxLength(20);
        builder.Property(r => r.CurrentScannerId).HasMaxLength(100);
        builder.Property(r => r.ErrorMessage).HasMaxLength(2000);
        // IsActive has no column, so a query cannot filter on it in the database; the enqueue
        // handler tests Status directly instead.
        builder.Ignore(r => r.IsActive);
    }
}
