using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// Configures <see cref="SpecBranchSnapshot"/> — the JSON-blob id-list capture
/// fired at branch creation. The three id columns are typed as nvarchar(max)
/// because they hold variable-length JSON arrays (count scales with the spec
/// size); a unique index on <c>BranchId</c> guarantees 1:1 with the branch.
/// </summary>
public class SpecBranchSnapshotConfiguration : IEntityTypeConfiguration<SpecBranchSnapshot>
{
    public void Configure(EntityTypeBuilder<SpecBranchSnapshot> builder)
    {
        builder.ToTable("SpecBranchSnapshots");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(s => s.Id);

        // All three id lists are required: an empty spec still needs a value stored, such as an
        // empty JSON array, not null.
        builder.Property(s => s.EndpointIdsJson)
            .HasColumnType("nvarchar(max)")
            .IsRequired();

        builder.Property(s => s.SchemaIdsJson)
            .HasColumnType("nvarchar(max)")
            .IsRequired();

        builder.Property(s => s.FolderIdsJson)
            .HasColumnType("nvarchar(max)")
            .IsRequired();

        builder.Property(s => s.CreatedAt)
            .IsRequired();

        builder.HasIndex(s => s.PublicId).IsUnique();
        // Unique BranchId makes the one-to-one declared on SpecBranch hold in the database; a
        // second snapshot for the same branch fails on insert.
        builder.HasIndex(s => s.BranchId).IsUnique();
    }
}
