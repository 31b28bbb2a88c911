/*
 * Maps per-user variables to the PersonalVariables table, with the same length caps as the other
 * variable tables.
 */
namespace Qualetro.Modules.Projects.Infrastructure.Data.Configurations;

using Qualetro.Modules.Projects.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public class PersonalVariableConfiguration : IEntityTypeConfiguration<PersonalVariable>
{
    public void Configure(EntityTypeBuilder<PersonalVariable> builder)
    {
        builder.ToTable("PersonalVariables");

        builder.HasKey(v => v.Id);

        builder.Property(v => v.Key).IsRequired().HasMaxLength(200);
        builder.Property(v => v.Value).IsRequired().HasMaxLength(4000);
        builder.Property(v => v.Description).HasMaxLength(500);
        // Because EnvironmentId is part of the unique key below, a user may reuse a key across
        // environments, but a second row with the same user, environment and key fails at save.
        builder.Property(v => v.IsSecret).IsRequired();

        // One value per (user, environment, key).
        builder.HasIndex(v => new { v.UserId, v.EnvironmentId, v.Key }).IsUnique();
        builder.HasIndex(v => v.OrganizationId);
    }
}
