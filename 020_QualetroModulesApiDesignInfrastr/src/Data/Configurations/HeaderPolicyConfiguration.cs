/*
 * Maps header policies to HeaderPolicies with the same one-owner rule as header components. Level
 * 0, 1 or 2 selects organization, project or API specification, and a check constraint requires
 * that only the matching owner column is set. A policy owns its scopes and header links, which are
 * deleted with it, and a specification-level policy is deleted with its specification.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class HeaderPolicyConfiguration : IEntityTypeConfiguration<HeaderPolicy>
{
    public void Configure(EntityTypeBuilder<HeaderPolicy> builder)
    {
        builder.ToTable("HeaderPolicies", t =>
        {
            // For example, Level 2 with ApiSpecificationId set and OrganizationId also set fails
            // this constraint.
            t.HasCheckConstraint("CK_HeaderPolicies_SingleOwner",
                "([Level] = 0 AND [OrganizationId] IS NOT NULL AND [ProjectId] IS NULL AND [ApiSpecificationId] IS NULL)\n" +
                "OR ([Level] = 1 AND [OrganizationId] IS NULL AND [ProjectId] IS NOT NULL AND [ApiSpecificationId] IS NULL)\n" +
                "OR ([Level] = 2 AND [OrganizationId] IS NULL AND [ProjectId] IS NULL AND [ApiSpecificationId] IS NOT NULL)");
        });

        builder.HasKey(h => h.Id);

        builder.Property(h => h.Level).IsRequired();

        builder.Property(h => h.Name).IsRequired().HasMaxLength(200);
        builder.Property(h => h.Description).HasMaxLength(2000);

        // Priority and IsEnabled get database defaults of 0 and true when an insert leaves them
        // out.
        builder.Property(h => h.Priority).HasDefaultValue(0);
        builder.Property(h => h.IsEnabled).HasDefaultValue(true);

        builder.HasIndex(h => h.PublicId).IsUnique();

        builder.HasIndex(h => h.OrganizationId).HasFilter("[OrganizationId] IS NOT NULL");
        builder.HasIndex(h => h.ProjectId).HasFilter("[ProjectId] IS NOT NULL");
        builder.HasIndex(h => h.ApiSpecificationId).HasFilter("[ApiSpecificationId] IS NOT NULL");

        builder.HasIndex(h => new { h.OrganizationId, h.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0 AND [OrganizationId] IS NOT NULL");

        builder.HasIndex(h => new { h.ProjectId, h.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0 AND [ProjectId] IS NOT NULL");

        // Unlike header components, specification-level policy names are unique per specification
        // alone, not per version.
        builder.HasIndex(h => new { h.ApiSpecificationId, h.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0 AND [ApiSpecificationId] IS NOT NULL");

        // This non-unique index supports reading a specification's policies by Priority.
        builder.HasIndex(h => new { h.ApiSpecificationId, h.Priority });

        // The key is optional because organization-level and project-level policies have no
        // specification.
        builder.HasOne<ApiSpecification>()
            .WithMany()
            .HasForeignKey(h => h.ApiSpecificationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a policy cascades to its HeaderPolicyScope rows and its HeaderPolicyHeader
        // rows.
        builder.HasMany(h => h.Scopes)
            .WithOne(s => s.HeaderPolicy)
            .HasForeignKey(s => s.HeaderPolicyId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(h => h.Headers)
            .WithOne(h => h.HeaderPolicy)
            .HasForeignKey(h => h.HeaderPolicyId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
