using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// Exclusions hide a shared header component from one owner: an endpoint response, response
/// component, specification or project.
/// </summary>
public class ResponseHeaderExclusionConfiguration : IEntityTypeConfiguration<ResponseHeaderExclusion>
{
    public void Configure(EntityTypeBuilder<ResponseHeaderExclusion> builder)
    {
        // Owner-XOR CHECK (exactly one FK non-NULL); the partial unique indexes
        // below already save us from accidentally double-filling, but the CHECK
        // catches direct-SQL or migration drift.
        builder.ToTable("ResponseHeaderExclusions", t => t.HasCheckConstraint(
            "CK_ResponseHeaderExclusions_SingleOwner",
            @"(CASE WHEN [EndpointResponseId] IS NOT NULL THEN 1 ELSE 0 END
+ CASE WHEN [ResponseComponentId] IS NOT NULL THEN 1 ELSE 0 END
+ CASE WHEN [ApiSpecificationId] IS NOT NULL THEN 1 ELSE 0 END
+ CASE WHEN [ProjectId] IS NOT NULL THEN 1 ELSE 0 END) = 1"));

        // The CHECK sums one per non-null owner column, so a row with zero owners or two owners is
        // rejected on insert or update.
        builder.HasKey(e => e.Id);

        builder.Property(e => e.Reason)
            .HasMaxLength(500);

        builder.HasIndex(e => e.PublicId).IsUnique();

        // Partial unique indexes: only one exclusion per header per owner.
        builder.HasIndex(e => new { e.EndpointResponseId, e.HeaderComponentId })
            .IsUnique()
            .HasFilter("[EndpointResponseId] IS NOT NULL");

        // Each filter skips rows where that owner is NULL, so the four indexes never collide with
        // each other on NULL keys.
        builder.HasIndex(e => new { e.ResponseComponentId, e.HeaderComponentId })
            .IsUnique()
            .HasFilter("[ResponseComponentId] IS NOT NULL");

        builder.HasIndex(e => new { e.ApiSpecificationId, e.HeaderComponentId })
            .IsUnique()
            .HasFilter("[ApiSpecificationId] IS NOT NULL");

        builder.HasIndex(e => new { e.ProjectId, e.HeaderComponentId })
            .IsUnique()
            .HasFilter("[ProjectId] IS NOT NULL");

        // Owner FKs cascade — deleting an endpoint/component should drop its exclusions.
        builder.HasOne(e => e.EndpointResponse)
            .WithMany()
            .HasForeignKey(e => e.EndpointResponseId)
            .OnDelete(DeleteBehavior.Cascade);

        // Cascade here pairs with the single-owner CHECK: once the owner row is gone, the
        // exclusion has no valid owner left.
        builder.HasOne(e => e.ResponseComponent)
            .WithMany()
            .HasForeignKey(e => e.ResponseComponentId)
            .OnDelete(DeleteBehavior.Cascade);

        // HeaderComponent — Restrict: a header that still has exclusions
        // cannot be deleted.
        builder.HasOne(e => e.HeaderComponent)
            .WithMany()
            .HasForeignKey(e => e.HeaderComponentId)
            .OnDelete(DeleteBehavior.Restrict);

        // No navigation property; the FK is optional because only one of the four owners is set
        // per row. ProjectId has no FK configured here.
        builder.HasOne<ApiSpecification>()
            .WithMany()
            .HasForeignKey(e => e.ApiSpecificationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
