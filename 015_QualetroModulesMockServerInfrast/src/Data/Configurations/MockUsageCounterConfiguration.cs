/*
 * Maps monthly usage counters to the UsageCounters table. The composite unique index allows at
 * most one counter row per organization for each Year and Month pair, so a second insert fails and
 * counting must update the existing row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Configurations;

public class MockUsageCounterConfiguration : IEntityTypeConfiguration<MockUsageCounter>
{
    public void Configure(EntityTypeBuilder<MockUsageCounter> builder)
    {
        builder.ToTable("UsageCounters");

        builder.HasKey(c => c.Id);

        builder.HasIndex(c => c.PublicId).IsUnique();
        builder.HasIndex(c => new { c.OrganizationId, c.Year, c.Month })
            .IsUnique();
    }
}
