/*
 * Maps project-level style guide rule overrides to the ProjectStyleGuideRuleOverrides table,
 * following the organization-level mapping. RuleId is required and limited to 100 characters, and
 * both enums are stored as text. Each config may hold one override per rule, and deleting the
 * project config deletes its overrides.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class ProjectStyleGuideRuleOverrideConfiguration : IEntityTypeConfiguration<ProjectStyleGuideRuleOverride>
{
    public void Configure(EntityTypeBuilder<ProjectStyleGuideRuleOverride> builder)
    {
        builder.ToTable("ProjectStyleGuideRuleOverrides");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(p => p.Id);

        builder.Property(p => p.RuleId)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(p => p.Severity)
            .HasConversion<string>();

        // The value is stored as the enum member's name, so every NamingConvention name must fit
        // within 32 characters.
        builder.Property(p => p.NamingConvention)
            .HasConversion<string>()
            .HasMaxLength(32);

        // Inserting a second override for the same RuleId under the same project config violates
        // this index.
        builder.HasIndex(p => new { p.ProjectStyleGuideConfigId, p.RuleId }).IsUnique();
        builder.HasIndex(p => p.PublicId).IsUnique();

        builder.HasOne(p => p.ProjectStyleGuideConfig)
            .WithMany(c => c.RuleOverrides)
            .HasForeignKey(p => p.ProjectStyleGuideConfigId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
