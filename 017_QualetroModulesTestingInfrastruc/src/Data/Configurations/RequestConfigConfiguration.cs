/*
 * Maps RequestConfig to the RequestConfigs table, covering a test case's request method, URL,
 * body, content type, redirect and SSL flags, and URL encoding. It also sets up the links to its
 * test case and its headers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class RequestConfigConfiguration : IEntityTypeConfiguration<RequestConfig>
{
    public void Configure(EntityTypeBuilder<RequestConfig> builder)
    {
        builder.ToTable("RequestConfigs");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(r => r.Id);

        builder.Property(r => r.Method)
            .IsRequired()
            .HasMaxLength(10);

        builder.Property(r => r.Url)
            .IsRequired()
            .HasMaxLength(2000);

        // Body has no length cap, and nvarchar(max) is a SQL Server type, which ties this column
        // to that provider.
        builder.Property(r => r.Body)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.ContentType)
            .HasMaxLength(100);

        builder.Property(r => r.FollowRedirects)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(r => r.VerifySsl)
            .IsRequired()
            .HasDefaultValue(true);

        builder.Property(r => r.UrlEncoding)
            .HasMaxLength(50);

        builder.HasIndex(r => r.PublicId)
            .IsUnique();

        // TestCaseId is unique, which backs the one-to-one link below: a test case has at most one
        // request config.
        builder.HasIndex(r => r.TestCaseId)
            .IsUnique();

        // Deleting a test case deletes its request config, and that delete then removes the
        // config's headers through the cascade below.
        builder.HasOne(r => r.TestCase)
            .WithOne(tc => tc.RequestConfig)
            .HasForeignKey<RequestConfig>(r => r.TestCaseId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(r => r.Headers)
            .WithOne(h => h.RequestConfig)
            .HasForeignKey(h => h.RequestConfigId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
