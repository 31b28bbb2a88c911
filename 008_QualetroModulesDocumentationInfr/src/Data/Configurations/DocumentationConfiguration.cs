/*
 * Maps the Documentation entity to the Documentations table for EF Core. It sets column sizes,
 * enum values stored as text, database defaults, filtered unique indexes, a list of Guids stored
 * as JSON, and cascading child relationships. EF Core runs Configure while it builds the model, so
 * changes here reach the database only through a new migration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Configurations;

public class DocumentationConfiguration : IEntityTypeConfiguration<Domain.Entities.Documentation>
{
    public void Configure(EntityTypeBuilder<Domain.Entities.Documentation> builder)
    {
        builder.ToTable("Documentations");
        builder.HasKey(d => d.Id);

        // Maps a column named Type by string name, as an int with default 0. If the entity has no
        // CLR property of that name, EF Core treats it as a shadow property that is reachable only
        // through the change tracker or EF.Property.
        builder.Property<int>("Type").HasDefaultValue(0);

        builder.Property(d => d.CustomDomain).HasMaxLength(256);
        // The enum is stored as its member name rather than its number. Renaming a member would
        // leave existing rows unreadable, and the longest member name must fit in 30 characters.
        builder.Property(d => d.CustomDomainStatus)
            .HasConversion<string>()
            .HasMaxLength(30)
            .HasDefaultValue(CustomDomainStatus.None)
            .IsRequired();
        builder.Property(d => d.DnsVerificationToken).HasMaxLength(64);
        builder.Property(d => d.DnsVerificationError).HasMaxLength(1000);
        builder.Property(d => d.PortalSubdomain).HasMaxLength(63);
        builder.Property(d => d.LastHealthCheckError).HasMaxLength(1000);
        builder.Property(d => d.ConsecutiveHealthCheckFailures).HasDefaultValue(0).IsRequired();

        builder.Property(d => d.LogoUrl).HasMaxLength(2048);
        builder.Property(d => d.LogoDarkUrl).HasMaxLength(2048);
        // Nine characters leaves room for a # followed by up to eight hex digits.
        builder.Property(d => d.PrimaryColor).HasMaxLength(9);
        builder.Property(d => d.AccentColor).HasMaxLength(9);
        builder.Property(d => d.FaviconUrl).HasMaxLength(2048);
        builder.Property(d => d.FooterText).HasMaxLength(500);

        // Like CustomDomainStatus, this enum is stored as text, but it has no database default, so
        // every insert must supply a value.
        builder.Property(d => d.VersioningScheme)
            .HasConversion<string>()
            .HasMaxLength(20)
            .IsRequired();
        // The column is fixed to SQL Server's unbounded nvarchar(max) with no length limit. This
        // provider-specific type name ties the mapping to SQL Server.
        builder.Property(d => d.ApproverUserIds).HasColumnType("nvarchar(max)");

        builder.Property(d => d.DefaultCodeLanguages).HasColumnType("nvarchar(max)");
        builder.Property(d => d.SchemaDisplayNames)
            .HasMaxLength(20)
            .HasDefaultValue("short")
            .IsRequired();
        builder.Property(d => d.SchemaDisplayNamePrefix).HasMaxLength(300);

        builder.HasIndex(d => d.OrganizationId)
            .HasDatabaseName("IX_Documentations_OrganizationId");

        // The composite index serves lookups that filter on organization and project together.
        builder.HasIndex(d => new { d.OrganizationId, d.ProjectId })
            .HasDatabaseName("IX_Documentations_OrgId_ProjectId");

        // At most one row per project may be non-deleted. Soft-deleted rows fall outside the
        // filter, so a project can get new documentation after the old one is soft-deleted.
        builder.HasIndex(d => d.ProjectId)
            .IsUnique()
            .HasFilter("[IsDeleted] = 0")
            .HasDatabaseName("IX_Documentations_ProjectId");

        // Uniqueness applies only to verified, non-deleted domains. Several unverified rows may
        // claim the same domain, but saving a second verified row with that domain fails on this
        // index.
        builder.HasIndex(d => d.CustomDomain)
            .IsUnique()
            .HasFilter("[CustomDomain] IS NOT NULL AND [IsDeleted] = 0 AND [CustomDomainVerified] = 1")
            .HasDatabaseName("IX_Documentations_CustomDomain");

        // The 63-character cap matches the DNS label limit. Uniqueness covers only non-deleted
        // rows that have a subdomain, so any number of rows may leave it null.
        builder.HasIndex(d => d.PortalSubdomain)
            .IsUnique()
            .HasFilter("[PortalSubdomain] IS NOT NULL AND [IsDeleted] = 0")
            .HasDatabaseName("IX_Documentations_PortalSubdomain");

        // String settings like this one carry a database default. When an insert leaves the
        // property at the CLR default, the column is omitted and the database fills in the value.
        builder.Property(d => d.Theme).HasMaxLength(50).HasDefaultValue("clean").IsRequired();
        builder.Property(d => d.BackgroundColor).HasMaxLength(9);
        builder.Property(d => d.FontFamily).HasMaxLength(100);
        builder.Property(d => d.CodeFontFamily).HasMaxLength(100);
        builder.Property(d => d.CustomFontUrl).HasMaxLength(500);
        builder.Property(d => d.CustomCodeFontUrl).HasMaxLength(500);
        builder.Property(d => d.HeadingFontFamily).HasMaxLength(100);
        builder.Property(d => d.BodyFontWeight);
        builder.Property(d => d.HeadingFontWeight);
        builder.Property(d => d.SiteTitle).HasMaxLength(200);
        builder.Property(d => d.MetaDescription).HasMaxLength(500);
        builder.Property(d => d.OgImageUrl).HasMaxLength(2048);
        builder.Property(d => d.HeadScripts).HasColumnType("nvarchar(max)");
        builder.Property(d => d.BodyScripts).HasColumnType("nvarchar(max)");
        builder.Property(d => d.PortalEnabled).HasDefaultValue(false);

        builder.Property(d => d.EnableDarkMode).HasDefaultValue(true);
        builder.Property(d => d.DefaultThemeMode)
            .HasMaxLength(10)
            .HasDefaultValue("system")
            .IsRequired();
        builder.Property(d => d.ShowThemeToggle).HasDefaultValue(true);
        builder.Property(d => d.BackgroundImageUrl).HasMaxLength(2048);
        builder.Property(d => d.BackgroundImageDarkUrl).HasMaxLength(2048);
        builder.Property(d => d.BackgroundDecoration)
            .HasMaxLength(10)
            .HasDefaultValue("none")
            .IsRequired();
        builder.Property(d => d.CodeBlockTheme)
            .HasMaxLength(24)
            .HasDefaultValue("github-dark")
            .IsRequired();
        builder.Property(d => d.LogoHref).HasMaxLength(2048);
        builder.Property(d => d.EyebrowStyle)
            .HasMaxLength(12)
            .HasDefaultValue("section")
            .IsRequired();
        builder.Property(d => d.LogoPosition)
            .HasMaxLength(8)
            .HasDefaultValue("left")
            .IsRequired();

        builder.Property(d => d.ApiNavigationMode)
            .HasMaxLength(20)
            .HasDefaultValue("perEndpoint")
            .IsRequired();
        builder.Property(d => d.ApiPrevNext).HasDefaultValue(false);
        builder.Property(d => d.FolderLandingMode)
            .HasMaxLength(20)
            .HasDefaultValue("endpointOverview")
            .IsRequired();

        builder.Property(d => d.EnableSearch).HasDefaultValue(true);
        builder.Property(d => d.EnablePlayground).HasDefaultValue(true);
        // The Guid list is stored as a JSON array of strings. On read, a null or empty column, or
        // JSON that deserializes to null, becomes an empty list. For example, two ids are written
        // as ["<guid1>","<guid2>"] and read back in the same order.
        builder.Property(d => d.PlaygroundEnvironmentIds)
            .HasColumnType("nvarchar(max)")
            .HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                v => string.IsNullOrEmpty(v)
                    ? new List<System.Guid>()
                    : (JsonSerializer.Deserialize<List<System.Guid>>(v, (JsonSerializerOptions?)null) ?? new List<System.Guid>()))
            .Metadata.SetValueComparer(new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<IReadOnlyList<System.Guid>>(
                (a, b) => (a ?? new List<System.Guid>()).SequenceEqual(b ?? new List<System.Guid>()),
                v => v.Aggregate(0, (h, id) => System.HashCode.Combine(h, id.GetHashCode())),
                v => v.ToList()));
        builder.Property(d => d.EnableCodeExamples).HasDefaultValue(true);
        builder.Property(d => d.EnableAiChat).HasDefaultValue(false);
        builder.Property(d => d.EnableFeedback).HasDefaultValue(true);
        builder.Property(d => d.EnableTableOfContents).HasDefaultValue(true);
        builder.Property(d => d.HideQualetroBranding).HasDefaultValue(false);

        builder.Property(d => d.ShowVersionSwitcher).HasDefaultValue(true);
        builder.Property(d => d.VersionHistoryLimit);
        builder.Property(d => d.ApiReferenceLayout)
            .HasMaxLength(20)
            .HasDefaultValue("standard")
            .IsRequired();
        builder.Property(d => d.ContentWidthMode)
            .HasMaxLength(20)
            .HasDefaultValue("centered")
            .IsRequired();
        builder.Property(d => d.EnableCopyPageMarkdown).HasDefaultValue(true);
        builder.Property(d => d.EnableDownloadApiSpec).HasDefaultValue(true);
        builder.Property(d => d.EnableOpenInChatGpt).HasDefaultValue(false);
        builder.Property(d => d.EnableOpenInClaude).HasDefaultValue(false);
        builder.Property(d => d.PortalShowFullSchemaNames).HasDefaultValue(false);

        // Deleting a documentation row deletes its versions. WithOne() takes no argument, so
        // versions have no navigation back to their documentation.
        builder.HasMany(d => d.Versions)
            .WithOne()
            .HasForeignKey(v => v.DocumentationId)
            .OnDelete(DeleteBehavior.Cascade);

        // Portal builds are also deleted with their documentation and can reach it through their
        // Documentation navigation.
        builder.HasMany(d => d.PortalBuilds)
            .WithOne(b => b.Documentation)
            .HasForeignKey(b => b.DocumentationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
