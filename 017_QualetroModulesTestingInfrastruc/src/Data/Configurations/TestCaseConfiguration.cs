/*
 * Maps the TestCase entity to the TestCases table. It sets column limits and defaults, adds
 * indexes for looking cases up by organization, public id, suite and linked endpoint, and makes
 * deleting a case also delete its assertions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class TestCaseConfiguration : IEntityTypeConfiguration<TestCase>
{
    public void Configure(EntityTypeBuilder<TestCase> builder)
    {
        builder.ToTable("TestCases");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(c => c.Id);
        builder.Property(c => c.Name).IsRequired().HasMaxLength(200);
        builder.Property(c => c.Order).HasDefaultValue(0);
        builder.HasIndex(c => c.PublicId).IsUnique();
        builder.HasIndex(c => c.TestSuiteId);
        builder.HasIndex(c => new { c.TestSuiteId, c.Order });
        // A case name must be unique within its suite, but only among rows with IsDeleted = 0. A
        // soft-deleted "Login" case therefore doesn't stop a new live "Login" in the same suite,
        // while two live ones clash.
        builder.HasIndex(c => new { c.TestSuiteId, c.Name }).IsUnique().HasFilter("[IsDeleted] = 0");
        builder.HasIndex(c => new { c.TestSuiteId, c.IsDeleted, c.CreatedAt });

        // The value is stored as the enum member name, so member names longer than 20 characters
        // won't fit.
        builder.Property(c => c.AuthMode).IsRequired().HasDefaultValue(AuthMode.Inherit).HasConversion<string>().HasMaxLength(20);
        builder.Property(c => c.AuthOverrideJson).HasMaxLength(4000);
        builder.Property(c => c.FixtureScopeJson).HasMaxLength(4000);
        builder.Property(c => c.CaptureToFixtureName).HasMaxLength(200);

        builder.Property(c => c.LinkedEndpointId).IsRequired(false);
        builder.Property(c => c.LinkedEndpointSnapshotJson).IsRequired(false);
        builder.Property(c => c.LinkedSpecVersionId).IsRequired(false);
        // The filter leaves rows without a linked endpoint out of the index, so it holds only
        // cases that are actually linked.
        builder.HasIndex(c => c.LinkedEndpointId).HasFilter("[LinkedEndpointId] IS NOT NULL");
        builder.HasIndex(c => c.LinkedSpecVersionId).HasFilter("[LinkedSpecVersionId] IS NOT NULL");
        // Deleting a case row in the database deletes its assertions with it.
        builder.HasMany(tc => tc.Assertions).WithOne(a => a.TestCase).HasForeignKey(a => a.TestCaseId).OnDelete(DeleteBehavior.Cascade);
    }
}
