/*
 * Maps the Seed entity to the Seeds table, where each row belongs to a project and holds pre-run
 * and post-run sequences as JSON text, a stop-on-error flag defaulting to true and a timeout
 * defaulting to 60 seconds. Name is unique per project only among rows whose IsDeleted is 0, so a
 * soft-deleted seed's name can be reused.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class SeedConfiguration : IEntityTypeConfiguration<Seed>
{
    /// <summary>
    /// 1_048_576 is 1024 × 1024; HasMaxLength counts characters for string properties, so this is
    /// the character limit set on both sequence columns.
    /// </summary>
    public const int MaxSequenceLength = 1_048_576; // 1 MB

    public void Configure(EntityTypeBuilder<Seed> builder)
    {
        builder.ToTable("Seeds");
        builder.HasIndex(x => x.OrganizationId);
        builder.HasKey(s => s.Id);

        // ProjectId is required for every Seed
        builder.Property(s => s.ProjectId)
            .IsRequired();

        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(s => s.Description)
            .HasMaxLength(1000);

        // Sequences are stored as JSON.
        // 1 MB cap enforced at the column level.
        builder.Property(s => s.PreRunSequenceJson)
            .IsRequired()
            .HasMaxLength(MaxSequenceLength);

        builder.Property(s => s.PostRunSequenceJson)
            .IsRequired()
            .HasMaxLength(MaxSequenceLength);

        builder.Property(s => s.StopOnError)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(s => s.TimeoutSeconds)
            .IsRequired()
            .HasDefaultValue(60);

        builder.HasIndex(s => s.PublicId)
            .IsUnique();

        builder.HasIndex(s => s.ProjectId);

        // Unique index on (ProjectId, Name) for non-soft-deleted rows
        builder.HasIndex(s => new { s.ProjectId, s.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");
    }
}
