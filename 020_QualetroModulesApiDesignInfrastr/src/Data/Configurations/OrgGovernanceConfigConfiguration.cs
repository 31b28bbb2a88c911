/*
 * Maps OrgGovernanceConfig to the OrgGovernanceConfigs table, with one row per organization. The
 * quality score, breaking-change alert, stale draft days and documentation coverage settings are
 * required.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class OrgGovernanceConfigConfiguration : IEntityTypeConfiguration<OrgGovernanceConfig>
{
    public void Configure(EntityTypeBuilder<OrgGovernanceConfig> builder)
    {
        builder.ToTable("OrgGovernanceConfigs");
        builder.HasKey(c => c.Id);
        builder.HasIndex(c => c.PublicId).IsUnique();
        // Because OrganizationId is unique, a second insert for the same organization fails, so
        // changes must update the existing row.
        builder.HasIndex(c => c.OrganizationId).IsUnique();
        builder.Property(c => c.MinQualityScore).IsRequired();
        builder.Property(c => c.AlertOnBreakingChanges).IsRequired();
        builder.Property(c => c.StaleDraftDays).IsRequired();
        builder.Property(c => c.MinDocCoverage).IsRequired();
    }
}
