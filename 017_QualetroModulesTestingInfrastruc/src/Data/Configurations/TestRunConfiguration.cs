/*
 * Maps the TestRun entity to the TestRuns table. It stores the status as text, keeps per-run
 * counters with a default of zero, and defaults iterations and threads to 1. Deleting a suite
 * removes its runs, and deleting a run removes their results.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class TestRunConfiguration : IEntityTypeConfiguration<TestRun>
{
    public void Configure(EntityTypeBuilder<TestRun> builder)
    {
        builder.ToTable("TestRuns");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(r => r.Id);
        builder.Property(r => r.StartedAt).IsRequired();
        // The status enum is saved by name in up to 20 characters, so a longer member name would
        // not fit.
        builder.Property(r => r.Status).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(r => r.TotalCases).IsRequired().HasDefaultValue(0);
        builder.Property(r => r.PassedCases).IsRequired().HasDefaultValue(0);
        builder.Property(r => r.FailedCases).IsRequired().HasDefaultValue(0);
        builder.Property(r => r.PendingCases).IsRequired().HasDefaultValue(0);
        builder.Property(r => r.BlockedCases).IsRequired().HasDefaultValue(0);
        builder.Property(r => r.BaselineVersionNumber).HasMaxLength(50);
        builder.Property(r => r.CheckedVersionNumber).HasMaxLength(50);
        builder.HasIndex(r => r.PublicId).IsUnique();
        builder.HasIndex(r => r.TestSuiteId).HasFilter("[IsDeleted] = 0");
        // The index is ascending on environment and descending on completion time, and holds only
        // live runs that have an environment. This puts the most recently completed run for an
        // environment first in the index.
        builder.HasIndex(r => new { r.EnvironmentId, r.CompletedAt }).HasFilter("[IsDeleted] = 0 AND [EnvironmentId] IS NOT NULL")
            .IsDescending(false, true)
            .HasDatabaseName("IX_TestRuns_Environment_CompletedAtDesc");
        // Within a suite, runs are ordered newest-start first, matching listings of recent runs.
        builder.HasIndex(r => new { r.TestSuiteId, r.StartedAt }).HasFilter("[IsDeleted] = 0").IsDescending(false, true);
        // Runs are grouped by suite and status, with the latest completion first inside each
        // group.
        builder.HasIndex(r => new { r.TestSuiteId, r.Status, r.CompletedAt }).HasFilter("[IsDeleted] = 0")
            .IsDescending(false, false, true)
            .HasDatabaseName("IX_TestRuns_Suite_Status_CompletedAtDesc");

        // Iterations and Threads fall back to 1, so a run with no setting executes once on a
        // single thread.
        builder.Property(r => r.Iterations).IsRequired().HasDefaultValue(1);
        builder.Property(r => r.Threads).IsRequired().HasDefaultValue(1);
        builder.Property(r => r.PerformanceMetricsJson).HasColumnType("nvarchar(max)");
        builder.HasIndex(r => r.DataSetId).HasFilter("[DataSetId] IS NOT NULL AND [IsDeleted] = 0");

        // Deleting a suite cascades to its runs, and from there to their results.
        builder.HasOne(r => r.TestSuite).WithMany().HasForeignKey(r => r.TestSuiteId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(r => r.Results).WithOne(res => res.TestRun).HasForeignKey(res => res.TestRunId).OnDelete(DeleteBehavior.Cascade);
    }
}
