/*
 * Maps PageFeedback to the PageFeedbacks table, where a row can point at a documentation page, an
 * API spec snapshot and a documentation. Three composite indexes pair each of these keys with
 * CreatedAt, so feedback for one target can be filtered and ordered by time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Configurations;

public class PageFeedbackConfiguration : IEntityTypeConfiguration<PageFeedback>
{
    public void Configure(EntityTypeBuilder<PageFeedback> builder)
    {
        builder.ToTable("PageFeedbacks");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(f => f.Id);

        builder.Property(f => f.Comment)
            .HasMaxLength(500);

        builder.Property(f => f.IpHash)
            .HasMaxLength(64)
            .IsRequired();

        builder.Property(f => f.CreatedAt)
            .IsRequired();

        builder.Property(f => f.EndpointMethod).HasMaxLength(10);
        builder.Property(f => f.EndpointPath).HasMaxLength(512);

        builder.HasIndex(f => new { f.DocPageId, f.CreatedAt })
            .HasDatabaseName("IX_PageFeedbacks_DocPageId_CreatedAt");

        builder.HasIndex(f => new { f.ApiSpecSnapshotId, f.CreatedAt })
            .HasDatabaseName("IX_PageFeedbacks_ApiSpecSnapshotId_CreatedAt");

        builder.HasIndex(f => new { f.DocumentationId, f.CreatedAt })
            .HasDatabaseName("IX_PageFeedbacks_DocumentationId_CreatedAt");

        // Deleting a page deletes its feedback rows with it.
        builder.HasOne(f => f.DocPage)
            .WithMany()
            .HasForeignKey(f => f.DocPageId)
            .OnDelete(DeleteBehavior.Cascade);

        // With NoAction, the database refuses to delete a snapshot or documentation that feedback
        // rows still reference, so those rows must be removed or repointed first.
        builder.HasOne(f => f.ApiSpecSnapshot)
            .WithMany()
            .HasForeignKey(f => f.ApiSpecSnapshotId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasOne(f => f.Documentation)
            .WithMany()
            .HasForeignKey(f => f.DocumentationId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
