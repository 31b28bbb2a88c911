/*
 * Maps EnvironmentSpecPin to the EnvironmentSpecPins table. Each row ties an environment and an
 * API specification to a spec version, together with a source and a pin time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class EnvironmentSpecPinConfiguration : IEntityTypeConfiguration<EnvironmentSpecPin>
{
    public void Configure(EntityTypeBuilder<EnvironmentSpecPin> builder)
    {
        builder.ToTable("EnvironmentSpecPins");
        builder.HasKey(e => e.Id);

        // Source is stored as its int value, so saved rows hold numbers. Renumbering the values of
        // Source would change what existing rows mean.
        builder.Property(e => e.Source)
            .IsRequired()
            .HasConversion<int>();
        builder.Property(e => e.PinnedAt)
            .IsRequired();

        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.PublicId).IsUnique();
        // This allows at most one pin per environment and specification. There is no IsDeleted
        // filter, so the rule covers every row, and re-pinning has to update the existing row.
        builder.HasIndex(e => new { e.EnvironmentId, e.ApiSpecificationId }).IsUnique();
        builder.HasIndex(e => e.ProjectId);
        builder.HasIndex(e => e.ApiSpecificationId);

        // Cascade on hard-delete of the spec; the version is only indexed.
        builder.HasOne<ApiSpecification>()
            .WithMany()
            .HasForeignKey(e => e.ApiSpecificationId)
            .OnDelete(DeleteBehavior.Cascade);

        // SpecVersionId has no foreign key here, so deleting a version leaves pins pointing at it.
        builder.HasIndex(e => e.SpecVersionId);
    }
}
