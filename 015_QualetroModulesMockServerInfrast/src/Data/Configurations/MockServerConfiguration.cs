/*
 * Maps mock servers to the MockServers table, storing their locale, time, matching and token
 * settings with database defaults. It also maps optional override columns that carry no default.
 * Several enum settings are stored as text, and the indexes keep each mock code unique and allow
 * one live server per project. Deleting a server cascades to its rules.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Configurations;

/// <summary>
/// The entity type is written with its namespace because, inside the Qualetro.Modules.MockServer
/// namespace, a bare MockServer resolves to that namespace rather than to the entity.
/// </summary>
public class MockServerConfiguration : IEntityTypeConfiguration<MockServer.Domain.Entities.MockServer>
{
    public void Configure(EntityTypeBuilder<MockServer.Domain.Entities.MockServer> builder)
    {
        builder.ToTable("MockServers");

        builder.HasKey(m => m.Id);

        builder.Property(m => m.MockCode)
            .IsRequired()
            .HasMaxLength(8);

        builder.Property(m => m.Name)
            .HasMaxLength(200);

        builder.Property(m => m.ProxyTargetUrl)
            .HasMaxLength(2000);

        builder.Property(m => m.AllowedOrigins)
            .HasMaxLength(4000);

        builder.Property(m => m.FakerLocale)
            .IsRequired()
            .HasMaxLength(10)
            .HasDefaultValue("en");

        // HasConversion<string> stores the enum member name, so this default is written as the
        // text Iso8601. Renaming an enum member would stop existing rows from mapping back to a
        // value.
        builder.Property(m => m.DefaultTimeFormat)
            .IsRequired()
            .HasConversion<string>()
            .HasDefaultValue(TimeFormat.Iso8601);

        builder.Property(m => m.DefaultTimeZone)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("UTC");

        builder.Property(m => m.DefaultMockType)
            .IsRequired()
            .HasConversion<string>()
            .HasDefaultValue(DefaultMockType.SmartMockFirst);

        builder.Property(m => m.BuiltInMatchingEnabled)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(m => m.FakerLocaleOverride)
            .HasMaxLength(10);

        builder.Property(m => m.DefaultTimeFormatOverride)
            .HasConversion<string>();

        builder.Property(m => m.DefaultTimeZoneOverride)
            .HasMaxLength(50);

        builder.Property(m => m.DefaultMockTypeOverride)
            .HasConversion<string>();

        builder.Property(m => m.BuiltInMatchingEnabledOverride);

        builder.Property(m => m.RequireToken)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(m => m.AccessToken)
            .HasMaxLength(100);

        // MockCode is limited to eight characters. It is unique across all servers, including
        // deleted ones, because this index has no IsDeleted filter.
        builder.HasIndex(m => m.MockCode)
            .IsUnique();

        // The filter leaves soft-deleted rows out. A project can therefore keep any number of
        // deleted servers but only one whose IsDeleted is 0.
        builder.HasIndex(m => m.ProjectId)
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        builder.HasIndex(m => m.PublicId)
            .IsUnique();

        builder.HasIndex(m => m.OrganizationId);

        builder.HasIndex(m => new { m.OrganizationId, m.IsDeleted })
            .HasDatabaseName("IX_MockServers_OrganizationId_IsDeleted");

        builder.HasMany(m => m.Rules)
            .WithOne(r => r.MockServer)
            .HasForeignKey(r => r.MockServerId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
