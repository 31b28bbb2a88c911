/*
 * Maps organization-level style guide rule overrides to the OrgStyleGuideRuleOverrides table for
 * Entity Framework Core. Both enum settings are stored as their names. Each override is tied to
 * its parent organization config, so deleting that config deletes its overrides.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class OrgStyleGuideRuleOverrideConfiguration : IEntityTypeConfiguration<OrgStyleGuideRuleOverride>
{
    public void Configure(EntityTypeBuilder<OrgStyleGuideRuleOverride> builder)
    {
        builder.ToTable("OrgStyleGuideRuleOverrides");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(o => o.Id);

        builder.Property(o => o.RuleId)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(o => o.Severity)
            .HasConversion<string>();

        // The value is stored as the enum member's name, so every NamingConvention name must fit
        // in 32 characters.
        builder.Property(o => o.NamingConvention)
            .HasConversion<string>()
            .HasMaxLength(32);

        // Allows one override per rule within a config: a second row with the same
        // OrgStyleGuideConfigId and RuleId fails on insert.
        builder.HasIndex(o => new { o.OrgStyleGuideConfigId, o.RuleId }).IsUnique();
        builder.HasIndex(o => o.PublicId).IsUnique();

        builder.HasOne(o => o.OrgStyleGuideConfig)
            .WithMany(c => c.RuleOverrides)
            .HasForeignKey(o => o.OrgStyleGuideConfigId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
