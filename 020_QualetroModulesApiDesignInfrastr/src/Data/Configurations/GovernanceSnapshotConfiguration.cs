/*
 * Maps governance score snapshots to GovernanceSnapshots and indexes them by organization,
 * specification and calculation time. Each snapshot links to a specification and a spec version,
 * and the two links have different delete rules.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class GovernanceSnapshotConfiguration : IEntityTypeConfiguration<GovernanceSnapshot>
{
    public void Configure(EntityTypeBuilder<GovernanceSnapshot> builder)
    {
        builder.ToTable("GovernanceSnapshots");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(s => s.Id);

        builder.HasIndex(s => s.PublicId).IsUnique();

        // Index for retrieving latest scores
        builder.HasIndex(s => new { s.ApiSpecificationId, s.CalculatedAt });

        // This separate CalculatedAt index serves queries that filter on time alone.
        builder.HasIndex(s => s.CalculatedAt);

        // All five score columns are NOT NULL.
        builder.Property(s => s.OverallScore).IsRequired();
        builder.Property(s => s.StyleGuideScore).IsRequired();
        builder.Property(s => s.DocumentationScore).IsRequired();
        builder.Property(s => s.SecurityScore).IsRequired();
        builder.Property(s => s.ConsistencyScore).IsRequired();

        // Details is stored as unbounded nvarchar(max) text, unlike the length-capped columns.
        builder.Property(s => s.Details)
            .HasColumnType("nvarchar(max)");

        builder.HasOne<ApiSpecification>()
            .WithMany()
            .HasForeignKey(s => s.ApiSpecificationId)
            .OnDelete(DeleteBehavior.Cascade);

        // With NoAction, the database refuses to delete a SpecVersion that snapshots still
        // reference, so those snapshots must be removed or repointed first.
        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(s => s.SpecVersionId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
