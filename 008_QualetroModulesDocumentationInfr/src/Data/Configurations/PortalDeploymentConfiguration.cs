/*
 * Maps PortalDeployment to the PortalDeployments table, linking a documentation to a deployed doc
 * version with its storage path, a default flag and size counters. Each documentation and version
 * pair can be deployed only once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Configurations;

public class PortalDeploymentConfiguration : IEntityTypeConfiguration<PortalDeployment>
{
    public void Configure(EntityTypeBuilder<PortalDeployment> builder)
    {
        builder.ToTable("PortalDeployments");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(d => d.Id);

        builder.Property(d => d.BlobStoragePath)
            .HasMaxLength(500)
            .IsRequired();

        // One deployment per (DocumentationId, DocVersionId) pair
        builder.HasIndex(d => new { d.DocumentationId, d.DocVersionId })
            .IsUnique()
            .HasDatabaseName("IX_PortalDeployments_DocumentationId_DocVersionId");

        // Fast lookup: which version is live for a given documentation?
        builder.HasIndex(d => d.DocumentationId)
            .HasDatabaseName("IX_PortalDeployments_DocumentationId");

        // IsDefault, PageCount and FileSizeBytes get database defaults of false, 0 and 0, which
        // are used when a row is inserted without them.
        builder.Property(d => d.IsDefault)
            .HasDefaultValue(false)
            .IsRequired();

        builder.Property(d => d.PageCount)
            .HasDefaultValue(0);

        builder.Property(d => d.FileSizeBytes)
            .HasDefaultValue(0L);

        // Deleting a documentation removes its deployments, while a doc version that still has
        // deployments cannot be deleted until they are gone.
        builder.HasOne(d => d.Documentation)
            .WithMany(doc => doc.Deployments)
            .HasForeignKey(d => d.DocumentationId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(d => d.DocVersion)
            .WithMany()
            .HasForeignKey(d => d.DocVersionId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
