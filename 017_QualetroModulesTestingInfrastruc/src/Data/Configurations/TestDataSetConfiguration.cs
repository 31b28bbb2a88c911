/*
 * Maps the TestDataSet entity to the TestDataSets table. It requires a name and the JSON column
 * and row payloads, caps the text lengths, and indexes data sets by organization, public id and
 * suite.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class TestDataSetConfiguration : IEntityTypeConfiguration<TestDataSet>
{
    public void Configure(EntityTypeBuilder<TestDataSet> builder)
    {
        builder.ToTable("TestDataSets");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(d => d.Id);
        builder.Property(d => d.Name).IsRequired().HasMaxLength(200);
        builder.Property(d => d.Description).HasMaxLength(2000);
        builder.Property(d => d.ColumnsJson).IsRequired();
        builder.Property(d => d.RowsJson).IsRequired();
        builder.HasIndex(d => d.PublicId).IsUnique();
        builder.HasIndex(d => d.TestSuiteId);
        // A name must be unique per suite only among rows that aren't soft-deleted, so a deleted
        // data set's name can be reused.
        builder.HasIndex(d => new { d.TestSuiteId, d.Name }).IsUnique().HasFilter("[IsDeleted] = 0");
    }
}
