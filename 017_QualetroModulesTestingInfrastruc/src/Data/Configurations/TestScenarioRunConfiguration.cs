/*
 * Maps TestScenarioRun to the TestScenarioRuns table, storing the status as text and the step
 * counters with a zero default. Runs are indexed per scenario, newest StartedAt first, counting
 * only rows that are not soft-deleted. A run belongs to a scenario and owns its step results, and
 * both links cascade, so deleting a scenario row also removes its runs and their step results.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class TestScenarioRunConfiguration : IEntityTypeConfiguration<TestScenarioRun>
{
    public void Configure(EntityTypeBuilder<TestScenarioRun> builder)
    {
        builder.ToTable("TestScenarioRuns");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(r => r.Id);

        builder.Property(r => r.StartedAt)
            .IsRequired();

        // The status enum is saved under its member name, capped at 20 characters, so renaming a
        // member stops it matching existing rows, and a name longer than 20 characters cannot be
        // stored.
        builder.Property(r => r.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(r => r.TotalSteps)
            .HasDefaultValue(0)
            .IsRequired();

        builder.Property(r => r.PassedSteps)
            .HasDefaultValue(0)
            .IsRequired();

        builder.Property(r => r.FailedSteps)
            .HasDefaultValue(0)
            .IsRequired();

        builder.Property(r => r.SkippedSteps)
            .HasDefaultValue(0)
            .IsRequired();

        // Unique on PublicId
        builder.HasIndex(r => r.PublicId)
            .IsUnique();

        // Index on TestScenarioId
        builder.HasIndex(r => r.TestScenarioId)
            .HasFilter("[IsDeleted] = 0");

        // Index on (TestScenarioId, StartedAt DESC)
        builder.HasIndex(r => new { r.TestScenarioId, r.StartedAt })
            .IsDescending(false, true)
            .HasFilter("[IsDeleted] = 0");

        // FK to TestScenario — cascade delete when scenario is deleted
        builder.HasOne(r => r.TestScenario)
            .WithMany()
            .HasForeignKey(r => r.TestScenarioId)
            .OnDelete(DeleteBehavior.Cascade);

        // StepResults cascade delete relationship
        builder.HasMany(r => r.StepResults)
            .WithOne(sr => sr.TestScenarioRun)
            .HasForeignKey(sr => sr.TestScenarioRunId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
