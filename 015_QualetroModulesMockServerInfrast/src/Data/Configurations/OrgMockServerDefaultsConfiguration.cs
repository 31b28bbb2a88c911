/*
 * Maps the per-organization MockServer defaults to the OrgMockServerDefaults table. Each setting
 * gets a database default that applies when an insert leaves the column unset. This row is the
 * parent that OrgBuiltInRuleOverride and OrgSmartMockMatchingRule rows point to through
 * OrgDefaultsId, and they are cascade-deleted with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core配置：OrgMockServerDefaults（组织级MockServer默认配置）
/// </summary>
public class OrgMockServerDefaultsConfiguration : IEntityTypeConfiguration<OrgMockServerDefaults>
{
    /// <summary>
    /// 配置OrgMockServerDefaults实体
    /// </summary>
    /// <param name="builder">实体构建器</param>
    public void Configure(EntityTypeBuilder<OrgMockServerDefaults> builder)
    {
        builder.ToTable("OrgMockServerDefaults");

        builder.HasKey(o => o.Id);

        // FakerLocale falls back to "en" when the entity's value is null on insert. Values longer
        // than 10 characters do not fit the column.
        builder.Property(o => o.FakerLocale)
            .IsRequired()
            .HasMaxLength(10)
            .HasDefaultValue("en");

        builder.Property(o => o.DefaultTimeFormat)
            .IsRequired()
            .HasConversion<string>()
            .HasDefaultValue(TimeFormat.Iso8601);

        builder.Property(o => o.DefaultTimeZone)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("UTC");

        builder.Property(o => o.DefaultMockType)
            .IsRequired()
            .HasConversion<string>()
            .HasDefaultValue(DefaultMockType.SmartMockFirst);

        builder.Property(o => o.BuiltInMatchingEnabled)
            .IsRequired()
            .HasDefaultValue(true);

        // The index is unique, so an organization has at most one defaults row.
        builder.HasIndex(o => o.OrganizationId).IsUnique();

        builder.HasIndex(o => o.PublicId).IsUnique();
    }
}
