using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class ScenarioStepConfiguration : IEntityTypeConfiguration<ScenarioStep>
{
    /// <summary>
    /// Soft-deleted steps stay in the table. Only the composite ordering index below filters them
    /// out, so other indexes still cover deleted rows.
    /// </summary>
    public void Configure(EntityTypeBuilder<ScenarioStep> builder)
    {
        builder.ToTable("ScenarioSteps");
        builder.HasIndex(x => x.OrganizationId);
        builder.HasKey(s => s.Id);

        // Order within the scenario
        builder.Property(s => s.Order)
            .IsRequired()
            .HasDefaultValue(0);

        // Whether this step is enabled
        builder.Property(s => s.IsEnabled)
            .IsRequired()
            .HasDefaultValue(true);

        // Optional condition expression serialized as JSON
        builder.Property(s => s.ConditionJson)
            .HasMaxLength(4000);

        // An unset StepType gets the database default "TestCase". Longer values must fit in 20
        // characters.
        builder.Property(s => s.StepType)
            .HasMaxLength(20)
            .IsRequired()
            .HasDefaultValue("TestCase");

        // No column options are set, so WaitDurationMs follows its CLR type's nullability.
        builder.Property(s => s.WaitDurationMs);

        builder.HasIndex(s => s.PublicId)
            .IsUnique();

        // Index on TestScenarioId for efficient step lookups
        builder.HasIndex(s => s.TestScenarioId);

        // Composite index for ordered step retrieval per scenario (only non-deleted)
        builder.HasIndex(s => new { s.TestScenarioId, s.Order })
            .HasFilter("[IsDeleted] = 0");

        // Configure the relationship with TestScenario
        builder.HasOne(s => s.TestScenario)
            .WithMany(ts => ts.Steps)
            .HasForeignKey(s => s.TestScenarioId)
            .OnDelete(DeleteBehavior.Cascade);

        // Configure the relationship with TestCase (optional)
        builder.HasOne(s => s.TestCase)
            .WithMany()
            .HasForeignKey(s => s.TestCaseId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
