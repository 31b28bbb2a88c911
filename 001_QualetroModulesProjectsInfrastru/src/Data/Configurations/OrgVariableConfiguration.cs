/*
 * Maps organization-wide variables to the OrgVariables table, with the same length caps as the
 * other variable tables.
 */
namespace Qualetro.Modules.Projects.Infrastructure.Data.Configurations;

using Qualetro.Modules.Projects.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public class OrgVariableConfiguration : IEntityTypeConfiguration<OrgVariable>
{
    public void Configure(EntityTypeBuilder<OrgVariable> builder)
    {
        builder.ToTable("OrgVariables");

        builder.HasKey(v => v.Id);

        builder.Property(v => v.Key).IsRequired().HasMaxLength(200);
        builder.Property(v => v.Value).IsRequired().HasMaxLength(4000);
        builder.Property(v => v.Description).HasMaxLength(500);
        // No separate OrganizationId index is declared because the unique (OrganizationId, Key)
        // index below leads with that column, so it also serves lookups by organization alone.
        builder.Property(v => v.IsSecret).IsRequired();

        // One value per key within an organization.
        builder.HasIndex(v => new { v.OrganizationId, v.Key }).IsUnique();
    }
}
