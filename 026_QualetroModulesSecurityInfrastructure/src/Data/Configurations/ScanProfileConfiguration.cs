using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Security.Domain.Entities;

namespace Qualetro.Modules.Security.Infrastructure.Data.Configurations;

public class ScanProfileConfiguration : IEntityTypeConfiguration<ScanProfile>
{
    public void Configure(EntityTypeBuilder<ScanProfile> builder)
    {
        builder.ToTable("ScanProfiles");
        builder.HasKey(p => p.Id);
        // Not unique: the schema lets two profiles of one project share a name; the index only
        // speeds lookups.
        builder.HasIndex(p => new { p.ProjectId, p.Name });
        builder.Property(p => p.Name).IsRequired().HasMaxLength(200);
        builder.Property(p => p.Description).HasMaxLength(2000);
        builder.Property(p => p.ScheduleCron).HasMaxLength(100);
        // Stored by enum name, so intensity names must fit 20 characters.
        builder.Property(p => p.FuzzingIntensity).HasConversion<string>().HasMaxLength(20);
    }
}
