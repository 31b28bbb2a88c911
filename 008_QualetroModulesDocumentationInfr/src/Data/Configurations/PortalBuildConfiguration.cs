/*
 * Maps PortalBuild to the PortalBuilds table. Each build belongs to one documentation, whose
 * PortalBuilds collection it fills, and refers to a doc version. Status is stored as its enum
 * name, and error and log text have no length limit.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Configurations;

public class PortalBuildConfiguration : IEntityTypeConfiguration<PortalBuild>
{
    public void Configure(EntityTypeBuilder<PortalBuild> builder)
    {
        builder.ToTable("PortalBuilds");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(b => b.Id);

        builder.Property(b => b.Status)
            .HasConversion<string>()
            .HasMaxLength(20)
            .IsRequired();

        builder.Property(b => b.ErrorMessage)
            .HasColumnType("nvarchar(max)");

        builder.Property(b => b.BuildLog)
            .HasColumnType("nvarchar(max)");

        builder.Property(b => b.BlobStoragePath)
            .HasMaxLength(500);

        builder.HasIndex(b => b.DocumentationId)
            .HasDatabaseName("IX_PortalBuilds_DocumentationId");

        // With DocumentationId as its leading column, this index serves queries that filter one
        // documentation's builds by status.
        builder.HasIndex(b => new { b.DocumentationId, b.Status })
            .HasDatabaseName("IX_PortalBuilds_DocumentationId_Status");

        // Deleting a documentation removes all of its builds.
        builder.HasOne(b => b.Documentation)
            .WithMany(d => d.PortalBuilds)
            .HasForeignKey(b => b.DocumentationId)
            .OnDelete(DeleteBehavior.Cascade);

        // Versions can exist independently of builds – don't bind cascade to version deletion
        builder.HasOne(b => b.DocVersion)
            .WithMany()
            .HasForeignKey(b => b.DocVersionId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
