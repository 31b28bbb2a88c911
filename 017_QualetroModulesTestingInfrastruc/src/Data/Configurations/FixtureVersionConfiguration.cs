/*
 * Maps FixtureVersion to the FixtureVersions table, where each row holds one numbered copy of a
 * fixture's format and content. The content columns take their cap from
 * FixtureConfiguration.MaxContentLength, so a version can hold anything its fixture can. Because
 * FixtureId and VersionNumber form a unique pair, a fixture can have versions 1, 2 and 3, but a
 * second row numbered 2 for the same fixture is rejected.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class FixtureVersionConfiguration : IEntityTypeConfiguration<FixtureVersion>
{
    public void Configure(EntityTypeBuilder<FixtureVersion> builder)
    {
        builder.ToTable("FixtureVersions");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(v => v.Id);

        builder.Property(v => v.FixtureId)
            .IsRequired();

        builder.Property(v => v.VersionNumber)
            .IsRequired();

        builder.Property(v => v.Format)
            .IsRequired()
            .HasConversion<int>();

        builder.Property(v => v.ContentRaw)
            .IsRequired()
            .HasMaxLength(FixtureConfiguration.MaxContentLength);

        builder.Property(v => v.ContentJson)
            .IsRequired()
            .HasMaxLength(FixtureConfiguration.MaxContentLength);

        builder.Property(v => v.CreatedAt)
            .IsRequired();

        builder.HasIndex(v => v.PublicId)
            .IsUnique();

        // Unique version number per fixture
        builder.HasIndex(v => new { v.FixtureId, v.VersionNumber })
            .IsUnique();
    }
}
