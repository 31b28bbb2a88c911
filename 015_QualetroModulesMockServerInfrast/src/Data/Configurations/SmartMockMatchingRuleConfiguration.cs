/*
 * Maps per-mock-server smart-mock matching rules, flagged built-in or not, to the
 * SmartMockMatchingRules table. Each rule is owned by one MockServer and removed with it by
 * cascade. Column defaults and sentinels follow the organization-level rule mapping, with an added
 * IsBuiltIn flag that defaults to false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Configurations;

public class SmartMockMatchingRuleConfiguration : IEntityTypeConfiguration<SmartMockMatchingRuleEntity>
{
    public void Configure(EntityTypeBuilder<SmartMockMatchingRuleEntity> builder)
    {
        builder.ToTable("SmartMockMatchingRules");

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

        // Without a sentinel, false is both the CLR default and the column default, so either
        // value ends up stored as set.
        builder.Property(r => r.IsBuiltIn)
            .HasDefaultValue(false);

        builder.Property(r => r.IsEnabled)
            .HasDefaultValue(true)
            .HasSentinel(true);

        builder.Property(r => r.SortOrder)
            .HasDefaultValue(100)
            .HasSentinel(100);

        builder.Property(r => r.CaseSensitive)
            .HasDefaultValue(false);

        builder.HasIndex(r => r.PublicId).IsUnique();

        // Lets a query for one mock server's enabled rules, split by IsBuiltIn, read them already
        // ordered by SortOrder.
        builder.HasIndex(r => new { r.MockServerId, r.IsEnabled, r.IsBuiltIn, r.SortOrder });

        builder.HasIndex(r => r.OrganizationId);

        // Deleting a mock server deletes its matching rules.
        builder.HasOne(r => r.MockServer)
            .WithMany(m => m.MatchingRules)
            .HasForeignKey(r => r.MockServerId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
