using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Configurations;

public class DependencyDiscoveryRunConfiguration : IEntityTypeConfiguration<DependencyDiscoveryRun>
{
    public void Configure(EntityTypeBuilder<DependencyDiscoveryRun> builder)
    {
        builder.ToTable("DependencyDiscoveryRuns");
        builder.HasKey(r => r.Id);
        builder.HasIndex(r => new { r.OrganizationId, r.ProjectId });
        // The run type is stored as its enum name in at most 20 characters, so renaming a member
        // leaves old rows unreadable.
        builder.Property(r => r.RunType).HasConversion<string>().HasMaxLength(20);
    }
}

public class HealthAnalysisConfiguration : IEntityTypeConfiguration<HealthAnalysis>
{
    public void Configure(EntityTypeBuilder<HealthAnalysis> builder)
    {
        builder.ToTable("HealthAnalyses");
        builder.HasKey(a => a.Id);
        builder.HasIndex(a => a.OrganizationId);
        // Findings have no navigation back to the analysis; deleting an analysis deletes its
        // findings with it.
        builder.HasMany(a => a.Findings).WithOne()
            .HasForeignKey(f => f.HealthAnalysisId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

public class ArchitectureFindingConfiguration : IEntityTypeConfiguration<ArchitectureFinding>
{
    public void Configure(EntityTypeBuilder<ArchitectureFinding> builder)
    {
        builder.ToTable("ArchitectureFindings");
        builder.HasKey(f => f.Id);
        builder.HasIndex(f => new { f.OrganizationId, f.ProjectId });
        // Finding type is stored as its name in at most 30 characters; a longer member name will
        // not fit.
        builder.Property(f => f.FindingType).HasConversion<string>().HasMaxLength(30);
        builder.Property(f => f.Severity).HasConversion<string>().HasMaxLength(20);
        builder.Property(f => f.Title).IsRequired().HasMaxLength(300);
        // No length is set, so the column is unbounded, but it may never be null.
        builder.Property(f => f.Description).IsRequired();
        builder.Property(f => f.DetailsJson).IsRequired();
    }
}

public class ServiceScorecardConfiguration : IEntityTypeConfiguration<ServiceScorecard>
{
    public void Configure(EntityTypeBuilder<ServiceScorecard> builder)
    {
        builder.ToTable("ServiceScorecards");
        builder.HasKey(s => s.Id);
        // One scorecard a spec; recalculating overwrites it.
        builder.HasIndex(s => s.SpecId).IsUnique();
        // Serves listings of scorecards by organization and project.
        builder.HasIndex(s => new { s.OrganizationId, s.ProjectId });
        builder.Property(s => s.MaturityLevel).HasConversion<string>().HasMaxLength(20);
    }
}
