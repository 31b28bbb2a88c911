/*
 * Maps ProjectFixtureImport to the ProjectFixtureImports table. Each row links a project to a
 * fixture it imports and can carry an optional alias of up to 200 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class ProjectFixtureImportConfiguration : IEntityTypeConfiguration<ProjectFixtureImport>
{
    public void Configure(EntityTypeBuilder<ProjectFixtureImport> builder)
    {
        builder.ToTable("ProjectFixtureImports");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(i => i.Id);

        builder.Property(i => i.ProjectId)
            .IsRequired();

        builder.Property(i => i.FixtureId)
            .IsRequired();

        builder.Property(i => i.Alias)
            .HasMaxLength(200);

        builder.Property(i => i.CreatedAt)
            .IsRequired();

        // ProjectId and FixtureId form a unique pair below, so importing the same fixture into the
        // same project a second time fails on save. Different projects can still import the same
        // fixture.
        builder.HasIndex(i => i.PublicId)
            .IsUnique();

        // Query imports for a project
        builder.HasIndex(i => i.ProjectId);

        // Prevent duplicate fixture imports per project
        builder.HasIndex(i => new { i.ProjectId, i.FixtureId })
            .IsUnique();
    }
}
