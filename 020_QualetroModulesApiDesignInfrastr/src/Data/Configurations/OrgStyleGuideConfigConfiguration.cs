/*
 * Maps OrgStyleGuideConfig to the OrgStyleGuideConfigs table with one row per organization, a
 * unique PublicId, and database defaults.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class OrgStyleGuideConfigConfiguration : IEntityTypeConfiguration<OrgStyleGuideConfig>
{
    public void Configure(EntityTypeBuilder<OrgStyleGuideConfig> builder)
    {
        builder.ToTable("OrgStyleGuideConfigs");
        builder.HasKey(o => o.Id);
        // These defaults apply at the database level: IsEnabled starts true and EnforceOnPublish
        // starts false for rows inserted without these values.
        builder.Property(o => o.IsEnabled).IsRequired().HasDefaultValue(true);
        builder.Property(o => o.EnforceOnPublish).IsRequired().HasDefaultValue(false);
        builder.HasIndex(o => o.OrganizationId).IsUnique();
        builder.HasIndex(o => o.PublicId).IsUnique();
    }
}
