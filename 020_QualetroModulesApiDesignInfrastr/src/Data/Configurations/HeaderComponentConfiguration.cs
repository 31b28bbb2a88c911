/*
 * Maps reusable header definitions to HeaderComponents, where each row belongs to exactly one
 * owner: an organization, a project or an API specification, as selected by OwnerLevel. A check
 * constraint enforces this. Filtered indexes look rows up by whichever owner column is set, and
 * filtered unique indexes keep names unique per owner among rows that are not soft-deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class HeaderComponentConfiguration : IEntityTypeConfiguration<HeaderComponent>
{
    public void Configure(EntityTypeBuilder<HeaderComponent> builder)
    {
        builder.ToTable("HeaderComponents", t =>
        {
            // OwnerLevel must match the one non-null owner column: 0 means OrganizationId only, 1
            // means ProjectId only, and 2 means ApiSpecificationId only. For example, a row with
            // OwnerLevel 1 that has both ProjectId and OrganizationId set is rejected.
            t.HasCheckConstraint("CK_HeaderComponents_SingleOwner",
                "([OwnerLevel] = 0 AND [OrganizationId] IS NOT NULL AND [ProjectId] IS NULL AND [ApiSpecificationId] IS NULL)\n" +
                "OR ([OwnerLevel] = 1 AND [OrganizationId] IS NULL AND [ProjectId] IS NOT NULL AND [ApiSpecificationId] IS NULL)\n" +
                "OR ([OwnerLevel] = 2 AND [OrganizationId] IS NULL AND [ProjectId] IS NULL AND [ApiSpecificationId] IS NOT NULL)");
        });

        builder.HasKey(h => h.Id);

        builder.Property(h => h.OwnerLevel).IsRequired();
        builder.Property(h => h.Name).IsRequired().HasMaxLength(200);
        builder.Property(h => h.Description).HasMaxLength(2000);

        builder.Property(h => h.SchemaType).IsRequired();
        builder.Property(h => h.SchemaFormat).HasMaxLength(50);

        builder.Property(h => h.Example).HasMaxLength(1000);
        builder.Property(h => h.DefaultValue).HasMaxLength(1000);
        builder.Property(h => h.RefPath).HasMaxLength(500);

        builder.HasIndex(h => h.PublicId).IsUnique();

        // The filters skip NULL owner values, and every row has two of the three owner columns
        // NULL.
        builder.HasIndex(h => h.OrganizationId).HasFilter("[OrganizationId] IS NOT NULL");
        builder.HasIndex(h => h.ProjectId).HasFilter("[ProjectId] IS NOT NULL");
        builder.HasIndex(h => h.ApiSpecificationId).HasFilter("[ApiSpecificationId] IS NOT NULL");

        builder.HasIndex(h => h.SpecVersionId);
        builder.HasIndex(h => new { h.ApiSpecificationId, h.SpecVersionId });
        builder.HasIndex(h => h.RefPath);

        // Because IsDeleted = 0 is part of the filter, a soft-deleted header frees its name for
        // reuse under the same owner.
        builder.HasIndex(h => new { h.OrganizationId, h.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0 AND [OrganizationId] IS NOT NULL");

        builder.HasIndex(h => new { h.ProjectId, h.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0 AND [ProjectId] IS NOT NULL");

        // Specification-level names are unique per specification and spec version, so the same
        // name can appear again in another version.
        builder.HasIndex(h => new { h.ApiSpecificationId, h.SpecVersionId, h.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0 AND [ApiSpecificationId] IS NOT NULL");

        // Deleting a spec version or a schema keeps the header and clears its SpecVersionId or
        // SchemaId.
        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(h => h.SpecVersionId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(h => h.Schema)
            .WithMany()
            .HasForeignKey(h => h.SchemaId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
