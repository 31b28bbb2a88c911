/*
 * Maps an organization's custom smart-mock matching rules to the OrgSmartMockMatchingRules table
 * as children of one OrgMockServerDefaults row. Enum, flag and ordering columns get database
 * defaults paired with sentinels. A filtered unique index stops two live rules from sharing one
 * condition and data type under the same defaults row. A composite index supports listing a row's
 * enabled rules by sort order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core配置：OrgSmartMockMatchingRule（组织级自定义智能Mock匹配规则）
/// </summary>
public class OrgSmartMockMatchingRuleConfiguration : IEntityTypeConfiguration<OrgSmartMockMatchingRule>
{
    public void Configure(EntityTypeBuilder<OrgSmartMockMatchingRule> builder)
    {
        builder.ToTable("OrgSmartMockMatchingRules");

        builder.HasKey(r => r.Id);

        builder.Property(r => r.ConditionDetails)
            .IsRequired()
            .HasMaxLength(500);

        builder.Property(r => r.FakerType)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(r => r.Remark)
            .IsRequired()
            .HasMaxLength(500);

        // Each sentinel equals its column default, so EF writes any other value (Any, Exact, false,
        // 0) as given instead of leaving the column to its default.
        builder.Property(r => r.DataType)
            .HasDefaultValue(MatchingDataType.String)
            .HasSentinel(MatchingDataType.String);

        builder.Property(r => r.ConditionType)
            .HasDefaultValue(MatchingConditionType.Wildcard)
            .HasSentinel(MatchingConditionType.Wildcard);

        builder.Property(r => r.IsEnabled)
            .HasDefaultValue(true)
            .HasSentinel(true);

        builder.Property(r => r.SortOrder)
            .HasDefaultValue(100)
            .HasSentinel(100);

        // No sentinel is set, so the bool's own default false applies. True is written as given,
        // and false matches the column default either way.
        builder.Property(r => r.CaseSensitive)
            .HasDefaultValue(false);

        builder.HasIndex(r => r.PublicId).IsUnique();

        builder.HasIndex(r => new { r.OrgDefaultsId, r.IsEnabled, r.SortOrder });

        // The filter leaves soft-deleted rows out of the check, so a deleted rule does not block
        // creating the same rule again.
        builder.HasIndex(r => new { r.OrgDefaultsId, r.ConditionType, r.ConditionDetails, r.DataType })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        builder.HasOne(r => r.OrgDefaults)
            .WithMany(d => d.CustomRules)
            .HasForeignKey(r => r.OrgDefaultsId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
