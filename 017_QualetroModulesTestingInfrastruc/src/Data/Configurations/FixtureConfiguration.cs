/*
 * Maps Fixture to the Fixtures table. Each fixture keeps its raw content, a JSON form and an
 * optional schema under one shared size cap, and FixtureVersionConfiguration reuses that cap for
 * version rows. A fixture belongs to an owner identified by the pair OwnerType and OwnerId. That
 * pair is indexed for lookups, and together with Name it must be unique among rows where IsDeleted
 * is 0, so a soft-deleted fixture does not block reusing its name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class FixtureConfiguration : IEntityTypeConfiguration<Fixture>
{
    /// <summary>Maximum content size: 1 MB per fixture.</summary>
    public const int MaxContentLength = 1048576;

    public void Configure(EntityTypeBuilder<Fixture> builder)
    {
        builder.ToTable("Fixtures");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(f => f.Id);

        // OwnerType and Format are stored as integers, so changing the number behind an existing
        // value would change how stored rows read back.
        builder.Property(f => f.OwnerType)
            .IsRequired()
            .HasConversion<int>();

        builder.Property(f => f.OwnerId)
            .IsRequired();

        builder.Property(f => f.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(f => f.Description)
            .HasMaxLength(1000);

        builder.Property(f => f.Format)
            .IsRequired()
            .HasConversion<int>();

        // The cap is 1024 × 1024 characters.
        builder.Property(f => f.ContentRaw)
            .IsRequired()
            .HasMaxLength(MaxContentLength);

        builder.Property(f => f.ContentJson)
            .IsRequired()
            .HasMaxLength(MaxContentLength);

        builder.Property(f => f.SchemaJson)
            .HasMaxLength(MaxContentLength);

        builder.Property(f => f.Tags)
            .HasMaxLength(500);

        // A new row starts at version 1 when no value is supplied.
        builder.Property(f => f.VersionNumber)
            .IsRequired()
            .HasDefaultValue(1);

        builder.HasIndex(f => f.PublicId)
            .IsUnique();

        // Query fixtures for a specific owner
        builder.HasIndex(f => new { f.OwnerType, f.OwnerId });

        // Enforce unique fixture name per owner (only among active fixtures)
        builder.HasIndex(f => new { f.OwnerType, f.OwnerId, f.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");
    }
}
