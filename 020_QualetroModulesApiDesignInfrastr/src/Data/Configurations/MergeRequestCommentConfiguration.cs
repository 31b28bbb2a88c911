/*
 * Maps MergeRequestComment to the MergeRequestComments table, with unbounded Content, length
 * limits on EntityType and Field, and a link from each comment to a parent comment that builds
 * reply threads.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class MergeRequestCommentConfiguration : IEntityTypeConfiguration<MergeRequestComment>
{
    public void Configure(EntityTypeBuilder<MergeRequestComment> builder)
    {
        builder.ToTable("MergeRequestComments");
        builder.HasIndex(x => x.OrganizationId); 
        builder.HasKey(c => c.Id);

        builder.Property(c => c.Content)
            .IsRequired()
            .HasColumnType("nvarchar(max)");

        builder.Property(c => c.EntityType)
            .HasMaxLength(50);

        builder.Property(c => c.Field)
            .HasMaxLength(200);

        builder.HasIndex(c => c.PublicId).IsUnique();
        builder.HasIndex(c => c.MergeRequestId);
        builder.HasIndex(c => c.ParentCommentId);

        // Replies point at their parent through ParentCommentId. With NoAction, the database
        // rejects deleting a parent that still has replies until those replies are removed, and no
        // cascade path runs through the self-reference.
        builder.HasOne<MergeRequestComment>()
            .WithMany(c => c.Replies)
            .HasForeignKey(c => c.ParentCommentId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
