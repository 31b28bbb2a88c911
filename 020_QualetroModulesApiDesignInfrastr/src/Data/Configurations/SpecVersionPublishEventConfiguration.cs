/*
 * Maps publish events to the SpecVersionPublishEvents table, each linked by a required foreign key
 * to a SpecVersion and indexed by organization.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class SpecVersionPublishEventConfiguration : IEntityTypeConfiguration<SpecVersionPublishEvent>
{
    public void Configure(EntityTypeBuilder<SpecVersionPublishEvent> builder)
    {
        builder.ToTable("SpecVersionPublishEvents");
        builder.HasIndex(x => x.OrganizationId);
        builder.HasKey(e => e.Id);

        // The enum is stored as its int value, so renumbering PublishTarget members changes what
        // rows already saved mean.
        builder.Property(e => e.PublishTarget)
            .IsRequired()
            .HasConversion<int>();

        builder.Property(e => e.ReleaseNotes)
            .HasMaxLength(4000);

        builder.Property(e => e.PublishedAt)
            .IsRequired();

        builder.Property(e => e.PublishedBy)
            .IsRequired();

        builder.HasIndex(e => e.PublicId).IsUnique();
        // This composite index supports queries that filter by version and order or range over
        // publish time.
        builder.HasIndex(e => new { e.SpecVersionId, e.PublishedAt });

        // Deleting a SpecVersion row cascades to its publish events in the database.
        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(e => e.SpecVersionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
