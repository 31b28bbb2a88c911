using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// Governs the project↔shared-component link table — the customization layer.
///
/// <para>The CHECK constraint guarantees exactly one of the two nullable FKs is set.
/// EF&apos;s fluent API cannot express table-level checks directly, so we use
/// <see cref="TableBuilder.HasCheckConstraint"/> inside <c>ToTable(t =&gt; …)</c>.</para>
///
/// <para>Two unique-per-row filtered indexes ensure that a given spec version
/// cannot link the same shared schema (or shared response) more than once.
/// Filtered so the constraint only applies to the corresponding non-null
/// FK column on each index.</para>
///
/// <para><see cref="DeleteBehavior.NoAction"/> on both FKs: the database does not
/// cascade deletes from the shared schema or shared response catalog into the
/// link rows.</para>
/// </summary>
public class SharedComponentUsageConfiguration : IEntityTypeConfiguration<SharedComponentUsage>
{
    public void Configure(EntityTypeBuilder<SharedComponentUsage> builder)
    {
        builder.ToTable("SharedComponentUsages");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(u => u.Id);

        builder.Property(u => u.LinkedVersion)
            .IsRequired();

        builder.Property(u => u.LocalOverrideName).HasMaxLength(500);

        builder.HasIndex(u => u.PublicId).IsUnique();

        // Fast lookup: "which usages does this spec version have?"
        builder.HasIndex(u => new { u.ApiSpecificationId, u.SpecVersionId });

        // Reverse lookup: "which projects use this shared schema?"
        builder.HasIndex(u => u.SharedSchemaId);

        builder.HasIndex(u => u.SharedResponseId);

        // Filtered to non-null SharedSchemaId so response rows, which leave it null, never collide
        // here; a spec version may link one schema once but many responses.
        builder.HasIndex(u => new { u.SharedSchemaId, u.ApiSpecificationId, u.SpecVersionId })
            .IsUnique()
            .HasFilter("[SharedSchemaId] IS NOT NULL")
            .HasDatabaseName("IX_SharedComponentUsages_Schema_Spec_Version_Unique");

        // Mirror of the schema index; the CHECK below keeps each row under exactly one of these
        // two filters.
        builder.HasIndex(u => new { u.SharedResponseId, u.ApiSpecificationId, u.SpecVersionId })
            .IsUnique()
            .HasFilter("[SharedResponseId] IS NOT NULL")
            .HasDatabaseName("IX_SharedComponentUsages_Response_Spec_Version_Unique");

        // No navigation on either side; NoAction means a shared schema with usage rows cannot be
        // deleted by the database until those links are removed first.
        builder.HasOne<SharedSchema>()
            .WithMany()
            .HasForeignKey(u => u.SharedSchemaId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasOne<SharedResponse>()
            .WithMany()
            .HasForeignKey(u => u.SharedResponseId)
            .OnDelete(DeleteBehavior.NoAction);

        // Structural invariant — exactly one of SharedSchemaId / SharedResponseId.
        // Enforced at the DB level so a row cannot carry both or neither.
        builder.ToTable(t => t.HasCheckConstraint(
            "CK_SharedComponentUsages_Type",
            "([SharedSchemaId] IS NOT NULL AND [SharedResponseId] IS NULL) OR " +
            "([SharedSchemaId] IS NULL AND [SharedResponseId] IS NOT NULL)"));
    }
}
