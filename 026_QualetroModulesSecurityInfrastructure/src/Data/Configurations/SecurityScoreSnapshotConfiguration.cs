using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Security.Domain.Entities;

namespace Qualetro.Modules.Security.Infrastructure.Data.Configurations;

public class SecurityScoreSnapshotConfiguration : IEntityTypeConfiguration<SecurityScoreSnapshot>
{
    public void Configure(EntityTypeBuilder<SecurityScoreSnapshot> builder)
    {
        builder.ToTable("ScoreSnapshots");
        builder.HasKey(s => s.Id);
        // One snapshot a project a day: the last score computed that day.
        builder.HasIndex(s => new { s.ProjectId, s.Date }).IsUnique();
        // Source is stored by enum name, so renaming a member leaves older snapshots holding a
        // name that no longer maps.
        builder.Property(s => s.Source).HasConversion<string>().HasMaxLength(20);
    }
}
