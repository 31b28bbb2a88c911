using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Configurations;

public class ExternalServiceConfiguration : IEntityTypeConfiguration<ExternalService>
{
    public void Configure(EntityTypeBuilder<ExternalService> builder)
    {
        builder.ToTable("ExternalServices");
        builder.HasKey(s => s.Id);
        // Lookups go by organization. This configuration puts no unique index on CatalogKey.
        builder.HasIndex(s => s.OrganizationId);
        builder.Property(s => s.CatalogKey).IsRequired().HasMaxLength(100);
        builder.Property(s => s.Name).IsRequired().HasMaxLength(200);
        // URL columns hold up to 2000 characters; longer values fail on save.
        builder.Property(s => s.BaseUrl).HasMaxLength(2000);
        builder.Property(s => s.LogoUrl).HasMaxLength(2000);
        builder.Property(s => s.DocsUrl).HasMaxLength(2000);
        builder.Property(s => s.Description).HasMaxLength(4000);
    }
}
