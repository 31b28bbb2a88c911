/*
 * Maps the join rows that link a header policy to the header components it includes, each with a
 * SortOrder that defaults to 0.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class HeaderPolicyHeaderConfiguration : IEntityTypeConfiguration<HeaderPolicyHeader>
{
    public void Configure(EntityTypeBuilder<HeaderPolicyHeader> builder)
    {
        builder.ToTable("HeaderPolicyHeaders");

        builder.HasKey(h => h.Id);

        builder.Property(h => h.SortOrder).HasDefaultValue(0);

        builder.HasIndex(h => h.PublicId).IsUnique();
        builder.HasIndex(h => h.HeaderPolicyId);
        builder.HasIndex(h => h.HeaderComponentId);

        // A component can be linked to a given policy only once.
        builder.HasIndex(h => new { h.HeaderPolicyId, h.HeaderComponentId })
            .IsUnique();

        // Deleting a header component removes its links from every policy. The policy side of this
        // relationship is configured in HeaderPolicyConfiguration.
        builder.HasOne(h => h.HeaderComponent)
            .WithMany()
            .HasForeignKey(h => h.HeaderComponentId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
