/*
 * Maps endpoint parameters to the EndpointParameters table, keyed by endpoint and unique by name
 * and location among live rows. Each parameter may point at a shared schema and a parameter
 * component. Deleting either of these clears the link but keeps the parameter. The parameter rows
 * themselves are deleted when their endpoint is deleted, as set in the endpoint mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class EndpointParameterConfiguration : IEntityTypeConfiguration<EndpointParameter>
{
    public void Configure(EntityTypeBuilder<EndpointParameter> builder)
    {
        builder.ToTable("EndpointParameters");

        builder.HasIndex(x => x.OrganizationId);
        builder.HasKey(p => p.Id);

        builder.Property(p => p.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(p => p.In)
            .IsRequired();

        builder.Property(p => p.Description)
            .HasMaxLength(2000);

        builder.Property(p => p.SchemaType)
            .IsRequired();

        builder.Property(p => p.SchemaFormat)
            .HasMaxLength(50);

        builder.Property(p => p.SchemaJson)
            .HasColumnType("nvarchar(max)");

        builder.Property(p => p.Example)
            .HasMaxLength(1000);

        builder.Property(p => p.DefaultValue)
            .HasMaxLength(1000);

        // When the referenced schema is deleted, SchemaId becomes null. The parameter keeps its
        // own SchemaType, SchemaFormat and SchemaJson columns.
        builder.HasOne(p => p.Schema)
            .WithMany()
            .HasForeignKey(p => p.SchemaId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasIndex(p => p.SchemaId);

        builder.HasIndex(p => p.PublicId).IsUnique();

        // The unique index below ignores rows with IsDeleted set, so a soft-deleted path parameter
        // named id does not block adding a new one.
        builder.HasIndex(p => p.EndpointId);

        // Unique per endpoint+name+in (Path + Query can share same name, but only one Path per name)
        builder.HasIndex(p => new { p.EndpointId, p.Name, p.In })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // ParameterComponent FK
        builder.HasOne(p => p.ParameterComponent)
            .WithMany()
            .HasForeignKey(p => p.ParameterComponentId)
            .OnDelete(DeleteBehavior.SetNull);

        // The SchemaId and ParameterComponentId indexes let the database find referencing rows
        // when a SetNull delete clears them.
        builder.HasIndex(p => p.ParameterComponentId);
        builder.HasIndex(p => p.BranchId);
    }
}
