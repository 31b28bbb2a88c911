using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// Maps inline request bodies; at most one live body per endpoint, enforced by the filtered unique
/// index on EndpointId.
/// </summary>
public class EndpointRequestBodyConfiguration : IEntityTypeConfiguration<EndpointRequestBody>
{
    public void Configure(EntityTypeBuilder<EndpointRequestBody> builder)
    {
        builder.ToTable("EndpointRequestBodies");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(rb => rb.Id);

        builder.Property(rb => rb.Description)
            .HasMaxLength(2000);

        builder.Property(rb => rb.ContentType)
            .IsRequired()
            .HasMaxLength(100);

        // Schema and example payloads are unbounded text; nvarchar(max) columns cannot be index
        // keys, so lookups go through SchemaId instead.
        builder.Property(rb => rb.SchemaJson)
            .HasColumnType("nvarchar(max)");

        builder.Property(rb => rb.Example)
            .HasColumnType("nvarchar(max)");

        builder.Property(rb => rb.ExampleFixtureName).HasMaxLength(200);
        builder.Property(rb => rb.ExampleFixturePipe).HasMaxLength(500);
        // Filtered to non-null names so the index holds only bodies that use a named fixture; the
        // index is not unique, so several bodies may share a name.
        builder.HasIndex(rb => rb.ExampleFixtureName)
            .HasFilter("[ExampleFixtureName] IS NOT NULL");

        // Deleting a schema leaves the body in place with SchemaId cleared, so SchemaJson remains
        // the only schema content on that row.
        builder.HasOne<Schema>(rb => rb.Schema)
            .WithMany()
            .HasForeignKey(rb => rb.SchemaId)
            .OnDelete(DeleteBehavior.SetNull);
        builder.HasIndex(rb => rb.SchemaId);
        // PublicId is unique across all rows, soft-deleted ones included, so a replacement body
        // needs a fresh PublicId.
        builder.HasIndex(rb => rb.PublicId).IsUnique();

        // Each endpoint has at most one live inline request body. Scoping
        // the unique index to IsDeleted = 0 keeps historical soft-deleted
        // rows from blocking a replacement row.
        builder.HasIndex(rb => rb.EndpointId)
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Component reference. SetNull on delete; removing the component
        // clears the reference on the request body.
        builder.HasOne<RequestBodyComponent>(rb => rb.RequestBodyComponent)
            .WithMany()
            .HasForeignKey(rb => rb.RequestBodyComponentId)
            .OnDelete(DeleteBehavior.SetNull);
        builder.HasIndex(rb => rb.RequestBodyComponentId);
        // BranchId is indexed but not part of the one-live-body rule, so two branches cannot each
        // hold a live body for one endpoint.
        builder.HasIndex(rb => rb.BranchId);
    }
}
