using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration of the ApiSpecification entity. The versioning strategy is a value object
/// (a record without a key), so it is stored inline in the spec's row as an owned type.
/// </summary>
public class ApiSpecificationConfiguration : IEntityTypeConfiguration<ApiSpecification>
{
    public void Configure(EntityTypeBuilder<ApiSpecification> builder)
    {
        builder.ToTable("ApiSpecifications");

        builder.HasKey(s => s.Id);

        builder.HasIndex(s => s.OrganizationId);

        builder.OwnsOne(s => s.VersioningStrategy);
    }
}
