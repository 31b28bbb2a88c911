/*
 * Maps MergePolicy to the MergePolicies table for Entity Framework Core, with unique indexes on
 * PublicId and ApiSpecificationId and a cascading foreign key to ApiSpecification.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class MergePolicyConfiguration : IEntityTypeConfiguration<MergePolicy>
{
    public void Configure(EntityTypeBuilder<MergePolicy> builder)
    {
        builder.ToTable("MergePolicies");
        builder.HasIndex(x => x.OrganizationId); 
        builder.HasKey(p => p.Id);
        builder.HasIndex(p => p.PublicId).IsUnique();
        // This unique index allows at most one policy row per API specification.
        builder.HasIndex(p => p.ApiSpecificationId).IsUnique();

        builder.HasOne<ApiSpecification>()
            .WithMany()
            .HasForeignKey(p => p.ApiSpecificationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
