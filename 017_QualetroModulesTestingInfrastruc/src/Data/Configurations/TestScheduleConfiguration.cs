/*
 * Maps TestSchedule to the TestSchedules table, with a required cron expression, optional timezone
 * and job id text, and an enabled flag. Schedule names must be unique within a suite, counting
 * only rows that are not soft-deleted, and each schedule belongs to exactly one suite.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class TestScheduleConfiguration : IEntityTypeConfiguration<TestSchedule>
{
    public void Configure(EntityTypeBuilder<TestSchedule> builder)
    {
        builder.ToTable("TestSchedules");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(s => s.Id);

        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(s => s.Description)
            .HasMaxLength(2000);

        builder.Property(s => s.CronExpression)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(s => s.Timezone)
            .HasMaxLength(100);

        builder.Property(s => s.HangfireJobId)
            .HasMaxLength(200);

        // Because the database default is true, rows inserted without this column start out
        // enabled.
        builder.Property(s => s.IsEnabled)
            .HasDefaultValue(true)
            .IsRequired();

        // Unique on PublicId (cross-module reference for scheduler payloads)
        builder.HasIndex(s => s.PublicId)
            .IsUnique();

        // Index on TestSuiteId
        builder.HasIndex(s => s.TestSuiteId)
            .HasFilter("[IsDeleted] = 0");

        // Unique filtered index on (TestSuiteId, Name)
        builder.HasIndex(s => new { s.TestSuiteId, s.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Cascade means deleting a suite row also deletes its schedules; the suite exposes no
        // collection of them.
        builder.HasOne(s => s.TestSuite)
            .WithMany()
            .HasForeignKey(s => s.TestSuiteId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
