/*
 * Maps verified domains to the VerifiedDomains table in Entity Framework Core, storing the
 * verification method as an integer and indexing public id, organization plus domain, and domain
 * alone.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Domain.Enums;

namespace Qualetro.Modules.Identity.Infrastructure.Data.Configurations;

public class VerifiedDomainConfiguration : IEntityTypeConfiguration<Domain.Entities.VerifiedDomain>
{
    public void Configure(EntityTypeBuilder<Domain.Entities.VerifiedDomain> builder)
    {
        builder.ToTable("VerifiedDomains");

        builder.HasKey(d => d.Id);

        // 253 characters is the longest DNS name allowed.
        builder.Property(d => d.Domain)
            .IsRequired()
            .HasMaxLength(253);

        builder.Property(d => d.VerificationToken)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(d => d.VerificationMethod)
            .IsRequired()
            .HasConversion<int>();

        builder.Property(d => d.OrganizationId)
            .IsRequired();

        builder.HasIndex(d => d.PublicId)
            .IsUnique()
            .HasDatabaseName("IX_VerifiedDomains_PublicId");

        // The filter counts only rows with IsDeleted = 0, so a soft-deleted domain does not block
        // the organization from adding it again.
        builder.HasIndex(d => new { d.OrganizationId, d.Domain })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0")
            .HasDatabaseName("IX_VerifiedDomains_Org_Domain");

        builder.HasIndex(d => d.Domain)
            .HasDatabaseName("IX_VerifiedDomains_Domain");
    }
}
