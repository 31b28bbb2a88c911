/*
 * Maps RequestHeader to the RequestHeaders table. The link to its RequestConfig, including the
 * cascade delete, is set up in RequestConfigConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class RequestHeaderConfiguration : IEntityTypeConfiguration<RequestHeader>
{
    public void Configure(EntityTypeBuilder<RequestHeader> builder)
    {
        builder.ToTable("RequestHeaders");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(h => h.Id);

        builder.Property(h => h.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(h => h.Value)
            .IsRequired()
            .HasMaxLength(2000);

        // Headers default to enabled and to order 0. The ordering index below is not unique, so
        // headers added without an order share position 0, and Order alone does not fix their
        // sequence.
        builder.Property(h => h.IsEnabled)
            .HasDefaultValue(true);

        builder.Property(h => h.Order)
            .HasDefaultValue(0);

        builder.HasIndex(h => h.PublicId)
            .IsUnique();

        // Query headers by config, ordered
        builder.HasIndex(h => h.RequestConfigId);

        builder.HasIndex(h => new { h.RequestConfigId, h.Order });
    }
}
