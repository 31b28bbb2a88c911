/*
 * Maps environment-scoped variables to the EnvironmentVariables table, capping text lengths and
 * using unique indexes to reject duplicate public ids and duplicate keys within one environment.
 */
namespace Qualetro.Modules.Projects.Infrastructure.Data.Configurations;

using Qualetro.Modules.Projects.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public class EnvironmentVariableConfiguration : IEntityTypeConfiguration<EnvironmentVariable>
{
    public void Configure(EntityTypeBuilder<EnvironmentVariable> builder)
    {
        builder.ToTable("EnvironmentVariables");

        builder.HasKey(v => v.Id);

        builder.Property(v => v.Key).IsRequired().HasMaxLength(200);
        // A value longer than 4000 characters does not fit this column, so callers need to check
        // length before saving.
        builder.Property(v => v.Value).IsRequired().HasMaxLength(4000);
        builder.Property(v => v.Description).HasMaxLength(500);
        builder.Property(v => v.IsSecret).IsRequired();

        builder.HasIndex(v => v.PublicId).IsUnique();
        // One value per key within an environment.
        builder.HasIndex(v => new { v.EnvironmentId, v.Key }).IsUnique();
        builder.HasIndex(v => v.OrganizationId);
    }
}
