/*
 * Maps MergeRequest to the MergeRequests table, links it to its source branch and target spec
 * version, and owns its reviewers and comments, which are deleted along with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class MergeRequestConfiguration : IEntityTypeConfiguration<MergeRequest>
{
    public void Configure(EntityTypeBuilder<MergeRequest> builder)
    {
        builder.ToTable("MergeRequests");
        builder.HasIndex(x => x.OrganizationId); 
        builder.HasKey(mr => mr.Id);

        // The filtered index covers only rows whose IsDeleted column is 0, so soft-deleted
        // requests take no space in status lookups. The filter text is SQL Server syntax.
        builder.HasIndex(mr => mr.Status)
            .HasFilter($"[IsDeleted] = 0");

        builder.Property(mr => mr.Title)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(mr => mr.Description)
            .HasColumnType("nvarchar(max)");

        builder.Property(mr => mr.Status)
            .IsRequired();

        builder.HasIndex(mr => mr.PublicId).IsUnique();
        builder.HasIndex(mr => mr.SourceBranchId);
        builder.HasIndex(mr => mr.TargetSpecVersionId);

        // NoAction on both references means the database refuses to delete a branch or spec
        // version while a merge request still points to it.
        builder.HasOne(mr => mr.SourceBranch)
            .WithMany()
            .HasForeignKey(mr => mr.SourceBranchId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasOne(mr => mr.TargetSpecVersion)
            .WithMany()
            .HasForeignKey(mr => mr.TargetSpecVersionId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasMany(mr => mr.Reviewers)
            .WithOne()
            .HasForeignKey(r => r.MergeRequestId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(mr => mr.Comments)
            .WithOne()
            .HasForeignKey(c => c.MergeRequestId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
