/*
 * Maps the ScenarioStepResult entity to the ScenarioStepResults table with EF Core, recording the
 * outcome of each step in a scenario run along with the resolved request, response, script output
 * and errors. Most captured payloads are nvarchar(max) text, and the indexes filtered on IsDeleted
 * cover only rows where IsDeleted is 0. Rows are deleted by cascade when their TestScenarioRun is
 * deleted, while their links to the defined step and test case use NoAction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class ScenarioStepResultConfiguration : IEntityTypeConfiguration<ScenarioStepResult>
{
    public void Configure(EntityTypeBuilder<ScenarioStepResult> builder)
    {
        builder.ToTable("ScenarioStepResults");
        builder.HasIndex(x => x.OrganizationId);
        builder.HasKey(r => r.Id);

        // Order within the scenario
        builder.Property(r => r.Order)
            .IsRequired()
            .HasDefaultValue(0);

        // Whether the step was skipped
        builder.Property(r => r.WasSkipped)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(r => r.SkipReason)
            .HasMaxLength(500);

        builder.Property(r => r.StatusText)
            .HasMaxLength(100);

        // Error, response headers and body, assertion results and extracted variables are left
        // unbounded as nvarchar(max), so large responses are stored whole; only SkipReason,
        // StatusText and ResolvedRequestUrl carry length limits.
        builder.Property(r => r.Error)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.ResponseHeaders)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.ResponseBody)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.AssertionResults)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.ExtractedVariables)
            .HasColumnType("nvarchar(max)");

        // Script execution fields
        builder.Property(r => r.PreRequestScriptOutput)
            .HasColumnType("nvarchar(max)");

        // Pre-request and post-response scripts each get separate output and error columns, so a
        // failed script can keep both what it printed and why it failed.
        builder.Property(r => r.PreRequestScriptError)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.PostResponseScriptOutput)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.PostResponseScriptError)
            .HasColumnType("nvarchar(max)");

        // Resolved request fields for debugging
        builder.Property(r => r.ResolvedRequestUrl)
            .HasMaxLength(2000);

        // Resolved headers and body are unbounded, unlike the resolved URL above, which is capped
        // at 2000 characters.
        builder.Property(r => r.ResolvedRequestHeaders)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.ResolvedRequestBody)
            .HasColumnType("nvarchar(max)");

        // PublicId must be unique across all rows, deleted or not, because this index has no
        // IsDeleted filter.
        builder.HasIndex(r => r.PublicId)
            .IsUnique();

        // Index on TestScenarioRunId for efficient step result lookups
        builder.HasIndex(r => r.TestScenarioRunId)
            .HasFilter("[IsDeleted] = 0");

        // Composite index for ordered step result retrieval per run (only non-deleted)
        builder.HasIndex(r => new { r.TestScenarioRunId, r.Order })
            .HasFilter("[IsDeleted] = 0");

        // Configure the relationship with TestScenarioRun (CASCADE - step results deleted when run is deleted)
        builder.HasOne(r => r.TestScenarioRun)
            .WithMany(run => run.StepResults)
            .HasForeignKey(r => r.TestScenarioRunId)
            .OnDelete(DeleteBehavior.Cascade);

        // Configure the relationship with ScenarioStep
        builder.HasOne(r => r.ScenarioStep)
            .WithMany()
            .HasForeignKey(r => r.ScenarioStepId)
            .OnDelete(DeleteBehavior.NoAction);

        // Configure the relationship with TestCase
        builder.HasOne(r => r.TestCase)
            .WithMany()
            .HasForeignKey(r => r.TestCaseId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
