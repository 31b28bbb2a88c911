using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// Configures <see cref="SpecBranch"/> — the persistent working tree of a spec
/// version. Names are unique per spec version among undeleted rows; deleted
/// branches free their name for reuse.
///
/// <para><see cref="SpecBranch.BaseSnapshot"/> is a one-to-one navigation; the
/// snapshot row is owned by the branch and the relationship uses
/// <see cref="DeleteBehavior.Cascade"/>.</para>
/// </summary>
public class SpecBranchConfiguration : IEntityTypeConfiguration<SpecBranch>
{
    public void Configure(EntityTypeBuilder<SpecBranch> builder)
    {
        builder.ToTable("SpecBranches");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(b => b.Id);

        // Names are compared per spec version only among undeleted branches, so one deleted and
        // one live branch may share a name.
        builder.Property(b => b.Name).IsRequired().HasMaxLength(100);
        builder.Property(b => b.Description).HasMaxLength(500);

        builder.Property(b => b.Status)
            .IsRequired();

        builder.HasIndex(b => b.PublicId).IsUnique();
        builder.HasIndex(b => b.SpecVersionId);

        // Filtered on IsDeleted = 0 so deleting a branch frees its name for reuse under the same
        // spec version.
        builder.HasIndex(b => new { b.SpecVersionId, b.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Hard-deleting the SpecVersion removes all its branches and, through the next
        // relationship, their snapshots.
        builder.HasOne(b => b.SpecVersion)
            .WithMany()
            .HasForeignKey(b => b.SpecVersionId)
            .OnDelete(DeleteBehavior.Cascade);

        // The FK lives on the snapshot, so the snapshot is the dependent; removing the branch
        // removes its snapshot.
        builder.HasOne(b => b.BaseSnapshot)
            .WithOne(s => s.Branch)
            .HasForeignKey<SpecBranchSnapshot>(s => s.BranchId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
