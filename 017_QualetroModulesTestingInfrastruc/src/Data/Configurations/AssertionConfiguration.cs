/*
 * Maps the Assertion entity to the Assertions table for Entity Framework Core, which applies
 * Configure while it builds the model. It sets the key, column limits and defaults. It adds
 * indexes for per-organization lookups, for a unique PublicId, and for reading one test case's
 * assertions in Order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class AssertionConfiguration : IEntityTypeConfiguration<Assertion>
{
    public void Configure(EntityTypeBuilder<Assertion> builder)
    {
        builder.ToTable("Assertions");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(a => a.Id);

        // Type and Operator are stored as text through a string conversion, so each value's text
        // form must fit in 20 characters. Renaming a value would stop existing rows from reading
        // back.
        builder.Property(a => a.Type)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(a => a.Operator)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(a => a.Target)
            .HasMaxLength(500);

        builder.Property(a => a.ExpectedValue)
            .HasMaxLength(4000);

        builder.Property(a => a.IsEnabled)
            .HasDefaultValue(true);

        builder.Property(a => a.Order)
            .HasDefaultValue(0);

        builder.HasIndex(a => a.PublicId)
            .IsUnique();

        // Query by test case
        builder.HasIndex(a => a.TestCaseId);

        // Ordered retrieval
        builder.HasIndex(a => new { a.TestCaseId, a.Order });
    }
}
