/*
 * Maps the TestScenario entity to the TestScenarios table. It sets column limits for the text
 * fields, adds lookup indexes by organization, project and folder, and makes names unique per
 * project while ignoring soft-deleted rows. It also fixes the delete behaviour of the folder link
 * and the steps. EF Core applies this when the model is built, so a change here reaches the
 * database only through a new migration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class TestScenarioConfiguration : IEntityTypeConfiguration<TestScenario>
{
    public void Configure(EntityTypeBuilder<TestScenario> builder)
    {
        builder.ToTable("TestScenarios");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(s => s.Id);

        // Name is NOT NULL and capped at 200 characters, so a longer value is rejected by the
        // database when changes are saved.
        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(s => s.Description)
            .HasMaxLength(2000);

        builder.Property(s => s.Tags)
            .HasMaxLength(1000);

        // Unique on PublicId (cross-module reference)
        builder.HasIndex(s => s.PublicId)
            .IsUnique();

        // Index on ProjectId
        builder.HasIndex(s => s.ProjectId);

        // Unique filtered index for (ProjectId, Name)
        builder.HasIndex(s => new { s.ProjectId, s.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // FK to ScenarioFolder (SetNull on delete)
        builder.HasOne<ScenarioFolder>()
            .WithMany(f => f.Scenarios)
            .HasForeignKey(s => s.ScenarioFolderId)
            .OnDelete(DeleteBehavior.SetNull);

        // ScenarioFolderId index
        builder.HasIndex(s => new { s.ProjectId, s.ScenarioFolderId });

        // Steps owned collection — cascade delete when scenario is deleted
        builder.HasMany(s => s.Steps)
            .WithOne(step => step.TestScenario)
            .HasForeignKey(step => step.TestScenarioId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
