/*
 * Maps governance alerts to the GovernanceAlerts table, with indexes for alert lookups and a
 * cascade that removes alerts along with their API specification.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class GovernanceAlertConfiguration : IEntityTypeConfiguration<GovernanceAlert>
{
    public void Configure(EntityTypeBuilder<GovernanceAlert> builder)
    {
        builder.ToTable("GovernanceAlerts");
        builder.HasKey(a => a.Id);

        // PublicId must be unique across all alerts and is kept separate from the Id primary key.
        builder.HasIndex(a => a.PublicId).IsUnique();

        // Index for finding unresolved alerts
        builder.HasIndex(a => new { a.OrganizationId, a.AlertType, a.ApiSpecificationId })
            .HasFilter("[ResolvedAt] IS NULL");

        // Index for filtering alerts
        builder.HasIndex(a => new { a.OrganizationId, a.CreatedAt });

        // Message is NOT NULL and its column is sized to 1000 characters.
        builder.Property(a => a.Message).IsRequired().HasMaxLength(1000);
        builder.Property(a => a.AlertType).IsRequired();
        builder.Property(a => a.Severity).IsRequired();

        // Deleting an ApiSpecification row makes the database delete its alerts too.
        builder.HasOne<ApiSpecification>()
            .WithMany()
            .HasForeignKey(a => a.ApiSpecificationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
