using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Security.Domain.Entities;

namespace Qualetro.Modules.Security.Infrastructure.Data.Configurations;

public class SecurityFindingConfiguration : IEntityTypeConfiguration<SecurityFinding>
{
    public void Configure(EntityTypeBuilder<SecurityFinding> builder)
    {
        builder.ToTable("Findings");
        builder.HasKey(f => f.Id);
        // Not unique: the same fingerprint may occur on several findings of one project. The index
        // only speeds lookups by fingerprint.
        builder.HasIndex(f => new { f.ProjectId, f.Fingerprint });
        // Serves listing a project's findings by status, as the SARIF export's status filter does.
        builder.HasIndex(f => new { f.ProjectId, f.Status });
        builder.Property(f => f.ScannerId).IsRequired().HasMaxLength(100);
        builder.Property(f => f.OwaspCategory).HasMaxLength(20);
        // Severity and Status stay numbers, so findings sort by them in their enum order.
        builder.Property(f => f.Confidence).HasConversion<string>().HasMaxLength(20);
        builder.Property(f => f.Title).IsRequired().HasMaxLength(500);
        builder.Property(f => f.Path).HasMaxLength(2000);
        builder.Property(f => f.Method).HasMaxLength(10);
        builder.Property(f => f.GuidanceId).HasMaxLength(50);
        builder.Property(f => f.Fingerprint).IsRequired().HasMaxLength(900);
    }
}
