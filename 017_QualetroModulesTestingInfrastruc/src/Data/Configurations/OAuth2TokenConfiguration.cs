/*
 * Maps OAuth2Token to the OAuth2Tokens table. The required access token may be up to 8000
 * characters and the optional refresh token up to 4000.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class OAuth2TokenConfiguration : IEntityTypeConfiguration<OAuth2Token>
{
    public void Configure(EntityTypeBuilder<OAuth2Token> builder)
    {
        builder.ToTable("OAuth2Tokens");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(t => t.Id);

        builder.Property(t => t.TokenName)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(t => t.AccessToken)
            .IsRequired()
            .HasMaxLength(8000);

        builder.Property(t => t.RefreshToken)
            .HasMaxLength(4000);

        builder.Property(t => t.Scope)
            .HasMaxLength(1000);

        // Neither this index nor the EnvironmentId plus IsActive pair below is unique, so one
        // environment can hold several tokens, active or not.
        builder.HasIndex(t => t.EnvironmentId);

        builder.HasIndex(t => t.PublicId)
            .IsUnique();

        // Query tokens by environment with IsActive filter
        builder.HasIndex(t => new { t.EnvironmentId, t.IsActive });
    }
}
