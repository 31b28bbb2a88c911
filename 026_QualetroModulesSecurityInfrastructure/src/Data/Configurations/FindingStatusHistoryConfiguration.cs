using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Security.Domain.Entities;

namespace Qualetro.Modules.Security.Infrastructure.Data.Configurations;

public class FindingStatusHistoryConfiguration : IEntityTypeConfiguration<FindingStatusHistory>
{
    public void Configure(EntityTypeBuilder<FindingStatusHistory> builder)
    {
        builder.ToTable("FindingStatusHistory");
        builder.HasKey(h => h.Id);
        builder.HasIndex(h => h.SecurityFindingId);
        // Statuses are stored by enum name, at most 20 characters, so renaming a member leaves
        // existing rows holding a name that no longer maps.
        builder.Property(h => h.FromStatus).HasConversion<string>().HasMaxLength(20);
        builder.Property(h => h.ToStatus).HasConversion<string>().HasMaxLength(20);
        builder.Property(h => h.Notes).HasMaxLength(2000);
    }
}
