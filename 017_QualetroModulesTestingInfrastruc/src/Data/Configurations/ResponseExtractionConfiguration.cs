/*
 * Maps ResponseExtraction to the ResponseExtractions table. Each row has a variable name, a
 * Source, an optional JsonPath and HeaderName, and an Order within its test case, with indexes for
 * reading a test case's rows in that order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class ResponseExtractionConfiguration : IEntityTypeConfiguration<ResponseExtraction>
{
    public void Configure(EntityTypeBuilder<ResponseExtraction> builder)
    {
        builder.ToTable("ResponseExtractions");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(e => e.Id);

        builder.Property(e => e.VariableName)
            .IsRequired()
            .HasMaxLength(100);

        // Source is stored as text through a string conversion, so its text form must fit in 20
        // characters, and renaming a value would stop stored rows from reading back.
        builder.Property(e => e.Source)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(e => e.JsonPath)
            .HasMaxLength(500);

        builder.Property(e => e.HeaderName)
            .HasMaxLength(200);

        builder.Property(e => e.Order)
            .HasDefaultValue(0);

        builder.HasIndex(e => e.PublicId)
            .IsUnique();

        // Query by test case
        builder.HasIndex(e => e.TestCaseId);

        // Ordered retrieval
        builder.HasIndex(e => new { e.TestCaseId, e.Order });
    }
}
