/*
 * Maps project environments to the Environments table, defaulting four role flags to false and
 * owning environment variables through a cascading relationship.
 */
namespace Qualetro.Modules.Projects.Infrastructure.Data.Configurations;

using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public class ProjectEnvironmentConfiguration : IEntityTypeConfiguration<ProjectEnvironment>
{
    public void Configure(EntityTypeBuilder<ProjectEnvironment> builder)
    {
        builder.ToTable("Environments");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.Name).IsRequired().HasMaxLength(100);
        builder.Property(e => e.BaseUrl).HasMaxLength(500);
        builder.Property(e => e.Type).IsRequired();
        // A row inserted without these flags gets false from the database, so a new environment
        // starts with none of these roles.
        builder.Property(e => e.FreezesVersion).IsRequired().HasDefaultValue(false);
        builder.Property(e => e.IsDocsSource).IsRequired().HasDefaultValue(false);
        builder.Property(e => e.IsMockSource).IsRequired().HasDefaultValue(false);
        builder.Property(e => e.IsReadOnly).IsRequired().HasDefaultValue(false);

        builder.HasIndex(e => e.PublicId).IsUnique();
        // Two environments in one project cannot share a name, but the same name in different
        // projects is allowed.
        builder.HasIndex(e => new { e.ProjectId, e.Name }).IsUnique();

        // Partial unique indexes — at most one docs source and one mock
        // source per project, enforced at the DB level.
        builder.HasIndex(e => e.ProjectId)
            .IsUnique()
            .HasFilter("[IsDocsSource] = 1")
            .HasDatabaseName("IX_Environments_ProjectId_IsDocsSource");

        // To move the mock source, the flag on the current environment has to be cleared as well,
        // or the save violates this filtered unique index. The docs index above works the same
        // way.
        builder.HasIndex(e => e.ProjectId)
            .IsUnique()
            .HasFilter("[IsMockSource] = 1")
            .HasDatabaseName("IX_Environments_ProjectId_IsMockSource");

        builder.HasIndex(e => e.OrganizationId);

        // Deleting an environment also deletes its EnvironmentVariables rows, and EnvironmentId is
        // the foreign key on the variable side.
        builder.HasMany(e => e.Variables)
            .WithOne(v => v.Environment)
            .HasForeignKey(v => v.EnvironmentId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
