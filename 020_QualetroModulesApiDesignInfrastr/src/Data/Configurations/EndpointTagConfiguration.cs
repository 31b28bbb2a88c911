using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// Maps endpoint tags, owned either by a spec version or by the spec head when SpecVersionId is
/// null.
/// </summary>
public class EndpointTagConfiguration : IEntityTypeConfiguration<EndpointTag>
{
    public void Configure(EntityTypeBuilder<EndpointTag> builder)
    {
        builder.ToTable("EndpointTags");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(t => t.Id);

        builder.Property(t => t.Name)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(t => t.Description)
            .HasColumnType("nvarchar(max)");

        builder.Property(t => t.Icon).HasMaxLength(50);

        // PublicId unique — tags are globally addressable so the
        // UI can bookmark / deep-link.
        builder.HasIndex(t => t.PublicId).IsUnique().HasDatabaseName("IX_EndpointTags_PublicId");

        // Name uniqueness is scoped per owner (version OR spec-head,
        // matching Endpoint / Folder). Name is case-insensitive via SQL
        // Server's default collation(verify your DB collation is
        // *_CI_*); two tags named "Auth" and "auth" would conflict.
        builder.HasIndex(t => new { t.SpecVersionId, t.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0 AND [SpecVersionId] IS NOT NULL")
            .HasDatabaseName("IX_EndpointTags_VersionId_Name");
        // Spec-head rows are those with SpecVersionId null; the two filters do not overlap, so a
        // version tag and a head tag may share a name.
        builder.HasIndex(t => new { t.ApiSpecificationId, t.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0 AND [SpecVersionId] IS NULL")
            .HasDatabaseName("IX_EndpointTags_SpecId_Name");
        // Every tag carries ApiSpecificationId, including version-owned ones, so deleting a spec
        // cascades to both kinds.
        builder.HasIndex(t => t.ApiSpecificationId)
            .HasDatabaseName("IX_EndpointTags_ApiSpecificationId");
        builder.HasIndex(t => t.SpecVersionId)
            .HasDatabaseName("IX_EndpointTags_SpecVersionId");

        // Deleting a spec cascades to its tags.
        builder.HasOne<ApiSpecification>(t => t.ApiSpecification)
            .WithMany()
            .HasForeignKey(t => t.ApiSpecificationId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a version does not cascade to its tags.
        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(t => t.SpecVersionId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
