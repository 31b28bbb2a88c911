/*
 * Maps TestSuite to the TestSuites table with text limits, names unique per project among rows not
 * soft-deleted, an auth mode stored as text, two JSON text fields, and optional links to seeds, a
 * reset snapshot, a folder and test cases. The seed and snapshot links use NoAction, so the
 * database neither clears nor deletes a referencing suite. Deleting a seed or snapshot that a
 * stored suite still points at is rejected by the foreign key constraint. Deleting a folder nulls
 * the suite's folder id, while deleting a suite cascades to its test cases.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class TestSuiteConfiguration : IEntityTypeConfiguration<TestSuite>
{
    public void Configure(EntityTypeBuilder<TestSuite> builder)
    {
        builder.ToTable("TestSuites");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(s => s.Id);

        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(s => s.Description)
            .HasMaxLength(2000);

        builder.Property(s => s.Tags)
            .HasMaxLength(1000);

        builder.Property(s => s.SortOrder)
            .HasDefaultValue(0);

        // PublicId — cross-module identifier
        builder.HasIndex(s => s.PublicId)
            .IsUnique();

        // ProjectId index
        builder.HasIndex(s => s.ProjectId);

        // Unique filtered index for (ProjectId, Name) — active records only
        builder.HasIndex(s => new { s.ProjectId, s.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // AuthMode — stored as string with default
        builder.Property(s => s.AuthMode)
            .HasDefaultValue(AuthMode.Inherit)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        // AuthOverrideJson and FixtureScopeJson are plain text columns of up to 4000 characters,
        // and nothing here checks that their content is valid JSON.
        builder.Property(s => s.AuthOverrideJson)
            .HasMaxLength(4000);

        builder.Property(s => s.FixtureScopeJson)
            .HasMaxLength(4000);

        // PreRunSeedId — FK to Seeds.Id, NoAction on delete
        builder.Property(s => s.PreRunSeedId);

        // PostRunSeedId — FK to Seeds.Id, NoAction on delete
        builder.Property(s => s.PostRunSeedId);

        // IsRequired(false) lets a suite have no pre-run seed, and one seed can be referenced by
        // many suites.
        builder.HasOne<Seed>()
            .WithMany()
            .HasForeignKey(s => s.PreRunSeedId)
            .OnDelete(DeleteBehavior.NoAction)
            .IsRequired(false);

        builder.HasOne<Seed>()
            .WithMany()
            .HasForeignKey(s => s.PostRunSeedId)
            .OnDelete(DeleteBehavior.NoAction)
            .IsRequired(false);

        // ResetSnapshotId — FK to Snapshots.Id, NoAction on delete
        builder.Property(s => s.ResetSnapshotId);

        // The snapshot link follows the same optional, NoAction pattern as the seeds, so a suite
        // may have no reset snapshot.
        builder.HasOne<Snapshot>()
            .WithMany()
            .HasForeignKey(s => s.ResetSnapshotId)
            .OnDelete(DeleteBehavior.NoAction)
            .IsRequired(false);

        // TestSuiteFolderId FK
        builder.HasOne<TestSuiteFolder>()
            .WithMany(f => f.TestSuites)
            .HasForeignKey(s => s.TestSuiteFolderId)
            .OnDelete(DeleteBehavior.SetNull);

        // TestSuiteFolderId index
        builder.HasIndex(s => new { s.ProjectId, s.TestSuiteFolderId });

        // TestCases owned collection (cascade delete when suite is deleted)
        builder.HasMany(s => s.TestCases)
            .WithOne(c => c.TestSuite)
            .HasForeignKey(c => c.TestSuiteId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
