/*
 * Maps EnvironmentAuthConfig to the EnvironmentAuthConfigs table, keeping the auth settings as a
 * required JSON string of at most 4000 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class EnvironmentAuthConfigConfiguration : IEntityTypeConfiguration<EnvironmentAuthConfig>
{
    public void Configure(EntityTypeBuilder<EnvironmentAuthConfig> builder)
    {
        builder.ToTable("EnvironmentAuthConfigs");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(e => e.Id);

        builder.Property(e => e.AuthConfigJson)
            .IsRequired()
            .HasMaxLength(4000);

        // One auth config per environment
        builder.HasIndex(e => e.EnvironmentId)
            .IsUnique();

        // PublicId is unique, like EnvironmentId above, so a save that repeats either value fails.
        builder.HasIndex(e => e.PublicId)
            .IsUnique();
    }
}
