/*
 * Maps captured mock requests and their responses to the MockRequestLogs table through EF Core's
 * fluent API. It sets column length limits, adds lookup indexes, and links each log to the owning
 * mock server and to the rule that matched. Configure runs once while the model is built, when
 * this configuration is applied to the model builder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Configurations;

public class MockRequestLogConfiguration : IEntityTypeConfiguration<MockRequestLog>
{
    public void Configure(EntityTypeBuilder<MockRequestLog> builder)
    {
        builder.ToTable("MockRequestLogs");

        builder.HasKey(l => l.Id);

        builder.Property(l => l.RequestMethod)
            .IsRequired()
            .HasMaxLength(10);

        builder.Property(l => l.RequestPath)
            .IsRequired()
            .HasMaxLength(2000);

        builder.Property(l => l.RequestQuery)
            .HasMaxLength(4000);

        builder.Property(l => l.RequestHeaders)
            .HasMaxLength(4000);

        builder.Property(l => l.RequestBody)
            .HasMaxLength(8000);

        builder.Property(l => l.ClientIp)
            .HasMaxLength(45);

        builder.Property(l => l.ResponseHeaders)
            .HasMaxLength(4000);

        builder.Property(l => l.ResponseBody)
            .HasMaxLength(8000);

        builder.HasIndex(l => l.PublicId)
            .IsUnique();

        // Timestamp is stored descending inside each MockServerId, so a server's newest entries
        // come first in the index.
        builder.HasIndex(l => new { l.MockServerId, l.Timestamp })
            .IsDescending(false, true);

        builder.HasIndex(l => l.Timestamp);

        builder.Property(l => l.ResolvedVersion)
            .HasMaxLength(100);

        builder.Property(l => l.VersioningStrategy)
            .HasMaxLength(50);

        builder.Property(l => l.WasFallback)
            .IsRequired()
            .HasDefaultValue(false);

        builder.HasIndex(l => new { l.MockServerId, l.ResolvedVersion, l.Timestamp })
            .HasDatabaseName("IX_MockRequestLogs_MockServerId_ResolvedVersion_Timestamp");

        // Neither parent cascades to logs. Deleting a server already cascades to its rules, so
        // cascading here as well would give SQL Server two delete paths into this table, which it
        // rejects. The database therefore refuses to delete a server or rule that log rows still
        // reference.
        builder.HasOne(l => l.MockServer)
            .WithMany()
            .HasForeignKey(l => l.MockServerId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasOne(l => l.MatchedRule)
            .WithMany()
            .HasForeignKey(l => l.MatchedRuleId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
