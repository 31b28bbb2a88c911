/*
 * Maps the TestResult entity to the TestResults table. A result belongs to one run, which owns it,
 * and points at one test case without owning it. Request, response, assertion and script text goes
 * into unbounded columns. The indexes are filtered to rows that aren't soft-deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class TestResultConfiguration : IEntityTypeConfiguration<TestResult>
{
    public void Configure(EntityTypeBuilder<TestResult> builder)
    {
        builder.ToTable("TestResults");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(r => r.Id);
        builder.Property(r => r.IsPending).IsRequired().HasDefaultValue(false);
        builder.Property(r => r.IsBlocked).IsRequired().HasDefaultValue(false);
        builder.Property(r => r.Order).IsRequired().HasDefaultValue(0);
        builder.Property(r => r.StatusText).HasMaxLength(100);
        // nvarchar(max) removes any length cap for error text and captured payloads, which can be
        // arbitrarily large.
        builder.Property(r => r.Error).HasColumnType("nvarchar(max)");
        builder.Property(r => r.ResponseHeaders).HasColumnType("nvarchar(max)");
        builder.Property(r => r.ResponseBody).HasColumnType("nvarchar(max)");
        builder.Property(r => r.AssertionResults).HasColumnType("nvarchar(max)");
        builder.Property(r => r.ExtractedVariables).HasColumnType("nvarchar(max)");
        builder.Property(r => r.PreRequestScriptOutput).HasColumnType("nvarchar(max)");
        builder.Property(r => r.PreRequestScriptError).HasColumnType("nvarchar(max)");
        builder.Property(r => r.PostResponseScriptOutput).HasColumnType("nvarchar(max)");
        builder.Property(r => r.PostResponseScriptError).HasColumnType("nvarchar(max)");

        builder.Property(r => r.ResolvedRequestUrl).HasMaxLength(2000);
        builder.Property(r => r.ResolvedRequestHeaders).HasColumnType("nvarchar(max)");
        builder.Property(r => r.ResolvedRequestBody).HasColumnType("nvarchar(max)");

        builder.HasIndex(r => r.PublicId).IsUnique();
        builder.HasIndex(r => r.TestRunId).HasFilter("[IsDeleted] = 0");
        // There is at most one live result per run, case and data row. For example, run 5 with
        // case 7 may hold results for rows 0 and 1, but a second live row-0 result fails the
        // unique index.
        builder.HasIndex(r => new { r.TestRunId, r.TestCaseId, r.DataRowIndex }).IsUnique().HasFilter("[IsDeleted] = 0");
        builder.HasIndex(r => new { r.TestRunId, r.Order }).HasFilter("[IsDeleted] = 0");

        // This is the same relationship TestRunConfiguration declares from the run side, so both
        // must keep the same key and delete behavior. Deleting a run removes its results.
        builder.HasOne(r => r.TestRun).WithMany(run => run.Results).HasForeignKey(r => r.TestRunId).OnDelete(DeleteBehavior.Cascade);
        // Restrict means the database refuses to hard-delete a test case while result rows still
        // reference it.
        builder.HasOne(r => r.TestCase).WithMany().HasForeignKey(r => r.TestCaseId).OnDelete(DeleteBehavior.Restrict);
    }
}
