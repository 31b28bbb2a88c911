/*
 * Maps OrgCustomStyleGuideRule to the OrgCustomStyleGuideRules table. It stores the category,
 * severity, target and condition type as strings, bounds the text fields, and defaults IsEnabled
 * to true.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class OrgCustomStyleGuideRuleConfiguration : IEntityTypeConfiguration<OrgCustomStyleGuideRule>
{
    public void Configure(EntityTypeBuilder<OrgCustomStyleGuideRule> builder)
    {
        builder.ToTable("OrgCustomStyleGuideRules");
        builder.HasKey(o => o.Id);
        builder.Property(o => o.Name).IsRequired().HasMaxLength(200);
        builder.Property(o => o.Description).HasMaxLength(1000);
        // HasConversion<string> writes enum member names rather than numbers, so renaming an enum
        // member stops existing rows from reading back.
        builder.Property(o => o.Category).IsRequired().HasConversion<string>();
        builder.Property(o => o.Severity).IsRequired().HasConversion<string>();
        builder.Property(o => o.Target).IsRequired().HasConversion<string>();
        builder.Property(o => o.ConditionType).IsRequired().HasConversion<string>();
        builder.Property(o => o.ConditionField).IsRequired().HasMaxLength(100);
        builder.Property(o => o.ConditionValue).HasMaxLength(500);
        builder.Property(o => o.IsEnabled).IsRequired().HasDefaultValue(true);
        builder.HasIndex(o => o.OrganizationId);
        builder.HasIndex(o => o.PublicId).IsUnique();
        // RuleId is excluded from the model, so it has no column and is never loaded or saved.
        builder.Ignore(o => o.RuleId);
    }
}
