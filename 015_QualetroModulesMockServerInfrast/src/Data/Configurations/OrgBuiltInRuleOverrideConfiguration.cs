/*
 * Maps the organization-level override of a single built-in rule to the OrgBuiltInRuleOverrides
 * table. Condition type and data type are stored as text through string conversion. Each override
 * belongs to one OrgMockServerDefaults row through OrgDefaultsId. The composite unique index
 * allows at most one override per condition, details and data type under that row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core配置：OrgBuiltInRuleOverride（单条内置规则组织级覆盖）
/// </summary>
public class OrgBuiltInRuleOverrideConfiguration : IEntityTypeConfiguration<OrgBuiltInRuleOverride>
{
    /// <summary>
    /// 配置OrgBuiltInRuleOverride实体
    /// </summary>
    /// <param name="builder">实体构建器</param>
    public void Configure(EntityTypeBuilder<OrgBuiltInRuleOverride> builder)
    {
        builder.ToTable("OrgBuiltInRuleOverrides");

        builder.HasKey(o => o.Id);

        builder.Property(o => o.ConditionType)
            .IsRequired()
            .HasConversion<string>();

        builder.Property(o => o.DataType)
            .IsRequired()
            .HasConversion<string>();

        builder.Property(o => o.ConditionDetails)
            .IsRequired()
            .HasMaxLength(500);

        builder.Property(o => o.IsEnabled)
            .IsRequired();

        // 同一 (OrgDefaultsId, ConditionType, ConditionDetails, DataType) 唯一（细粒度覆盖：同规则不同类型可有两条覆盖）
        builder.HasIndex(o => new { o.OrgDefaultsId, o.ConditionType, o.DataType, o.ConditionDetails })
            .IsUnique();

        builder.HasIndex(o => o.PublicId)
            .IsUnique();

        // OrganizationId gets a plain non-unique index, so many overrides can share one
        // organization.
        builder.HasIndex(o => o.OrganizationId);

        // Deleting the owning defaults row cascades to its overrides.
        builder.HasOne(o => o.OrgDefaults)
            .WithMany(d => d.BuiltInRuleOverrides)
            .HasForeignKey(o => o.OrgDefaultsId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
