/*
 * Maps Snapshot to the Snapshots table: each row needs a project, an environment, a name and
 * recorded state as JSON text, and names are unique per project among rows whose IsDeleted is 0.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class SnapshotConfiguration : IEntityTypeConfiguration<Snapshot>
{
    public const int MaxRecordedStateLength = 1_048_576; // 1 MB

    public void Configure(EntityTypeBuilder<Snapshot> builder)
    {
        builder.ToTable("Snapshots");
        builder.HasIndex(x => x.OrganizationId);
        builder.HasKey(s => s.Id);

        builder.Property(s => s.ProjectId)
            .IsRequired();

        builder.Property(s => s.EnvironmentId)
            .IsRequired();

        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(s => s.Description)
            .HasMaxLength(1000);

        // Type is stored as its integer value, so changing those values changes the meaning of
        // existing rows.
        builder.Property(s => s.Type)
            .IsRequired()
            .HasConversion<int>();

        // BaseSeedId gets its foreign key at the end of this method: an optional link to Seed with
        // no navigation property and NoAction on delete, so the database does not clear or remove
        // snapshots when a referenced seed is deleted.
        builder.Property(s => s.BaseSeedId);

        builder.Property(s => s.RecordedStateJson)
            .IsRequired()
            .HasMaxLength(MaxRecordedStateLength);

        builder.Property(s => s.WarningsJson);

        builder.Property(s => s.LastRestoredAt);

        builder.HasIndex(s => s.PublicId)
            .IsUnique();

        builder.HasIndex(s => s.ProjectId);

        builder.HasIndex(s => s.EnvironmentId);

        // Unique index on (ProjectId, Name) for non-soft-deleted rows
        builder.HasIndex(s => new { s.ProjectId, s.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Optional FK to the base Seed.
        builder.HasOne<Seed>()
            .WithMany()
            .HasForeignKey(s => s.BaseSeedId)
            .OnDelete(DeleteBehavior.NoAction)
            .IsRequired(false);
    }
}
