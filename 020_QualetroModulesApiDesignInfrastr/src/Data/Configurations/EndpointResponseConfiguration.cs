/*
 * Maps the EndpointResponse entity to the EndpointResponses table with EF Core. It sets column
 * sizes, lookup indexes, one uniqueness rule among live rows, and two optional links that are
 * cleared rather than cascaded when their target is deleted. Configure runs while the model is
 * built, and migrations and generated SQL follow from it, so a change here needs a matching
 * migration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class EndpointResponseConfiguration : IEntityTypeConfiguration<EndpointResponse>
{
    public void Configure(EntityTypeBuilder<EndpointResponse> builder)
    {
        builder.ToTable("EndpointResponses");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(r => r.Id);

        // StatusCode is one of the three columns in the live-row unique key below, so it must
        // always hold a value.
        builder.Property(r => r.StatusCode)
            .IsRequired();

        builder.Property(r => r.Description)
            .HasMaxLength(2000);

        builder.Property(r => r.ContentType)
            .IsRequired()
            .HasMaxLength(100);

        // nvarchar(max) lets SchemaJson and Example hold documents of any length, unlike the
        // capped text columns around them.
        builder.Property(r => r.SchemaJson)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.Example)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.ExampleFixtureName).HasMaxLength(200);
        builder.Property(r => r.ExampleFixturePipe).HasMaxLength(500);
        // The filter keeps rows without a fixture name out of the index. The index is not unique,
        // so several responses may share one fixture name.
        builder.HasIndex(r => r.ExampleFixtureName)
            .HasFilter("[ExampleFixtureName] IS NOT NULL");

        builder.Property(r => r.Headers)
            .HasMaxLength(4000);

        // Deleting a Schema only nulls SchemaId on its responses; the inline SchemaJson column is
        // left as it was.
        builder.HasOne<Schema>(r => r.Schema)
            .WithMany()
            .HasForeignKey(r => r.SchemaId)
            .OnDelete(DeleteBehavior.SetNull);
        builder.HasIndex(r => r.SchemaId);
        builder.HasIndex(r => r.PublicId).IsUnique();
        // This plain index also covers soft-deleted rows, which the filtered unique index below
        // leaves out.
        builder.HasIndex(r => r.EndpointId);

        // Unique (EndpointId, StatusCode, ContentType) among live
        // rows. BranchId is NOT part of the uniqueness identity.
        builder.HasIndex(r => new { r.EndpointId, r.StatusCode, r.ContentType })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Component reference. SetNull on delete; removing the component
        // clears the reference on the response.
        builder.HasOne<ResponseComponent>(r => r.ResponseComponent)
            .WithMany()
            .HasForeignKey(r => r.ResponseComponentId)
            .OnDelete(DeleteBehavior.SetNull);
        builder.HasIndex(r => r.ResponseComponentId);
        // BranchId is only indexed; no branch relationship is configured in this mapping.
        builder.HasIndex(r => r.BranchId);
    }
}
