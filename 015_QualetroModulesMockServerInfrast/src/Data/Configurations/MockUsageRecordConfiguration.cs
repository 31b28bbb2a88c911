/*
 * Maps individual usage records to the UsageRecords table, with required endpoint, method and
 * response-source text and with indexes for time-based lookups.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Configurations;

public class MockUsageRecordConfiguration : IEntityTypeConfiguration<MockUsageRecord>
{
    public void Configure(EntityTypeBuilder<MockUsageRecord> builder)
    {
        builder.ToTable("UsageRecords");

        builder.HasKey(r => r.Id);

        builder.HasIndex(r => r.PublicId).IsUnique();
        // ProjectId is included in the index leaves, so a query that filters on OrganizationId and
        // a CreatedAt range and reads ProjectId can be answered from the index alone.
        builder.HasIndex(r => new { r.OrganizationId, r.CreatedAt })
            .IncludeProperties(r => r.ProjectId);
        builder.HasIndex(r => r.CreatedAt);

        builder.Property(r => r.EndpointPath)
            .IsRequired()
            .HasMaxLength(500);

        builder.Property(r => r.HttpMethod)
            .IsRequired()
            .HasMaxLength(10);

        builder.Property(r => r.ResponseSource)
            .IsRequired()
            .HasMaxLength(20);
    }
}
