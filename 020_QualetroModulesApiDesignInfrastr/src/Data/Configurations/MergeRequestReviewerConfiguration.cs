/*
 * Maps MergeRequestReviewer to the MergeRequestReviewers table, requiring a review status and
 * capping the review comment at 4000 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class MergeRequestReviewerConfiguration : IEntityTypeConfiguration<MergeRequestReviewer>
{
    public void Configure(EntityTypeBuilder<MergeRequestReviewer> builder)
    {
        builder.ToTable("MergeRequestReviewers");
        builder.HasIndex(x => x.OrganizationId); 
        builder.HasKey(r => r.Id);

        builder.Property(r => r.ReviewStatus)
            .IsRequired();

        builder.Property(r => r.ReviewComment)
            .HasMaxLength(4000);

        builder.HasIndex(r => r.PublicId).IsUnique();
        // This composite unique index lets each user appear at most once as a reviewer on a given
        // merge request.
        builder.HasIndex(r => new { r.MergeRequestId, r.UserId }).IsUnique();
    }
}
