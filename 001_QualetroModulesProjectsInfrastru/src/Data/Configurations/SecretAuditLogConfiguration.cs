namespace Qualetro.Modules.Projects.Infrastructure.Data.Configurations;

using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// Maps the log of secret variable access, indexed for time-ordered queries per organization and
/// per project.
/// </summary>
public class SecretAuditLogConfiguration : IEntityTypeConfiguration<SecretAuditLog>
{
    public void Configure(EntityTypeBuilder<SecretAuditLog> builder)
    {
        builder.ToTable("SecretAuditLogs");

        // No PublicId — internal telemetry, never exposed externally.
        builder.HasKey(l => l.Id);

        builder.Property(l => l.Timestamp).IsRequired();
        builder.Property(l => l.VariableKey).IsRequired().HasMaxLength(200);
        // 45 characters holds the longest text form of an IPv6 address, including an embedded IPv4
        // tail.
        builder.Property(l => l.IpAddress).HasMaxLength(45); // IPv6 max length
        // Store the enums as their member names so the
        // audit table reads as text, not int mappings.
        builder.Property(l => l.Action).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(l => l.Scope).IsRequired().HasConversion<string>().HasMaxLength(20);

        // Timestamp comes second in each index, so a range on it can be scanned within one
        // organization or project.
        builder.HasIndex(l => new { l.OrganizationId, l.Timestamp });
        builder.HasIndex(l => new { l.ProjectId, l.Timestamp });
        builder.HasIndex(l => l.UserId);
    }
}
