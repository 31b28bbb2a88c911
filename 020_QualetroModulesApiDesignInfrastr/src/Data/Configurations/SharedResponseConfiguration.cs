/*
 * Maps the SharedResponse entity onto the SharedResponses table: column lengths and types, a
 * database default for Version, lookup and uniqueness indexes, and a cascading foreign key to its
 * component library.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// Configures the SharedResponse parallel catalog. Mirrors
/// <see cref="SharedSchemaConfiguration"/>, with the response-shaped
/// columns (Description, ContentType, SchemaJson, Headers, Example) replacing the
/// schema-shaped JsonSchema, and the same Version=1 default.
/// </summary>
public class SharedResponseConfiguration : IEntityTypeConfiguration<SharedResponse>
{
    public void Configure(EntityTypeBuilder<SharedResponse> builder)
    {
        builder.ToTable("SharedResponses");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(r => r.Id);

        builder.Property(r => r.Name).IsRequired().HasMaxLength(200);
        builder.Property(r => r.Description).HasMaxLength(2000);

        builder.Property(r => r.ContentType)
            .IsRequired()
            .HasMaxLength(100);

        // Unlike SharedSchema's JsonSchema, SchemaJson is not marked required here.
        builder.Property(r => r.SchemaJson)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.Headers)
            .HasMaxLength(4000);

        builder.Property(r => r.Example)
            .HasColumnType("nvarchar(max)");

        builder.Property(r => r.RefPath).HasMaxLength(500);

        // Because of the database default, an insert whose Version is still the integer default 0
        // omits the column, so the row is stored with Version 1.
        builder.Property(r => r.Version)
            .IsRequired()
            .HasDefaultValue(1);

        builder.HasIndex(r => r.PublicId).IsUnique();
        builder.HasIndex(r => r.ComponentLibraryId);

        // Names are unique per library only among rows with IsDeleted = 0, so a soft-deleted
        // response does not block a new one with the same name in that library.
        builder.HasIndex(r => new { r.ComponentLibraryId, r.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Deleting a component library row deletes its responses in the database.
        builder.HasOne<ComponentLibrary>()
            .WithMany()
            .HasForeignKey(r => r.ComponentLibraryId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
