/*
 * Stores share links for test run reports in SharedReports, each found by a unique token of up to
 * 128 characters and carrying an access level and a required expiry time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class SharedReportConfiguration : IEntityTypeConfiguration<SharedReport>
{
    public void Configure(EntityTypeBuilder<SharedReport> builder)
    {
        builder.ToTable("SharedReports");
        builder.HasIndex(x => x.OrganizationId);
        builder.HasKey(s => s.Id);

        builder.Property(s => s.ShareToken)
            .IsRequired()
            .HasMaxLength(128);

        // AccessLevel is saved as its string form, so rows already stored keep the old text if its
        // values are renamed.
        builder.Property(s => s.AccessLevel)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(s => s.ExpiresAt)
            .IsRequired();

        builder.HasIndex(s => s.ShareToken)
            .IsUnique();

        builder.HasIndex(s => s.PublicId)
            .IsUnique();

        builder.HasIndex(s => s.TestRunId)
            .HasFilter("[IsDeleted] = 0");

        // Deleting a test run cascades to its share links.
        builder.HasOne(s => s.TestRun)
            .WithMany()
            .HasForeignKey(s => s.TestRunId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
