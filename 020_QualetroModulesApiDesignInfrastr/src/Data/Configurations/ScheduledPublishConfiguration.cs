/*
 * Maps ScheduledPublish to the ScheduledPublishes table, storing its publish target and status
 * enums as integers and tying each row to a spec version. The indexes serve lookups by tenant, by
 * public id, by status with scheduled time, and by spec version with status.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class ScheduledPublishConfiguration : IEntityTypeConfiguration<ScheduledPublish>
{
    public void Configure(EntityTypeBuilder<ScheduledPublish> builder)
    {
        builder.ToTable("ScheduledPublishes");

        // Multi-tenancy: direct column (defense-in-depth per spec §1.5)
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(s => s.Id);

        // HasConversion<int> saves the enum's numeric value, so renumbering enum members changes
        // the meaning of rows already stored.
        builder.Property(s => s.PublishTarget)
            .IsRequired()
            .HasConversion<int>();

        builder.Property(s => s.ReleaseNotes)
            .HasMaxLength(4000);

        builder.Property(s => s.ScheduledFor)
            .IsRequired();

        builder.Property(s => s.Status)
            .IsRequired()
            .HasConversion<int>();

        builder.Property(s => s.FailureReason)
            .HasMaxLength(1000);

        builder.HasIndex(s => s.PublicId).IsUnique();
        // Status leads the key, so the rows of one status whose ScheduledFor falls before a given
        // time come from a single range seek.
        builder.HasIndex(s => new { s.Status, s.ScheduledFor })
            .HasDatabaseName("IX_ScheduledPublishes_Status_ScheduledFor");
        builder.HasIndex(s => new { s.SpecVersionId, s.Status })
            .HasDatabaseName("IX_ScheduledPublishes_SpecVersionId_Status");

        // Deleting the spec version also deletes its scheduled publishes.
        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(s => s.SpecVersionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
