/*
 * Maps SchemaValidationResult to SchemaValidationResults: the check and endpoint ids, a pass flag,
 * the error, warning and info counts, and the drift items as required unbounded JSON text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Monitoring.Infrastructure.Data.Configurations;

public class SchemaValidationResultConfiguration : IEntityTypeConfiguration<SchemaValidationResult>
{
    public void Configure(EntityTypeBuilder<SchemaValidationResult> builder)
    {
        builder.ToTable("SchemaValidationResults");
        builder.HasKey(r => r.Id);

        builder.Property(r => r.MonitorCheckId).IsRequired();
        builder.Property(r => r.EndpointId).IsRequired();
        builder.Property(r => r.Passed).IsRequired();
        builder.Property(r => r.ErrorCount).IsRequired();
        builder.Property(r => r.WarningCount).IsRequired();
        builder.Property(r => r.InfoCount).IsRequired();
        // DriftItemsJson is required, so a result with no drift still needs a non-null value.
        builder.Property(r => r.DriftItemsJson).IsRequired().HasColumnType("nvarchar(max)");

        builder.HasIndex(r => r.PublicId).IsUnique();
        // 1:1 with monitor check
        builder.HasIndex(r => r.MonitorCheckId).IsUnique();
        builder.HasIndex(r => r.OrganizationId);
    }
}
