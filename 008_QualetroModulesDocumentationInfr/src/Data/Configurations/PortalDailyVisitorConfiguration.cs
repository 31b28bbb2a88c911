/*
 * Maps PortalDailyVisitor to the PortalDailyVisitors table, keyed by documentation, day and IP
 * hash, so each hashed address counts once per documentation per day.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Configurations;

public class PortalDailyVisitorConfiguration : IEntityTypeConfiguration<PortalDailyVisitor>
{
    public void Configure(EntityTypeBuilder<PortalDailyVisitor> builder)
    {
        builder.ToTable("PortalDailyVisitors");
        
        // A second insert with the same three values violates the key and fails, and rows
        // disappear when their documentation is deleted.
        builder.HasKey(v => new { v.DocumentationId, v.VisitDate, v.IpHash });

        builder.Property(v => v.VisitDate).IsRequired();
        builder.Property(v => v.IpHash).HasMaxLength(64).IsRequired();

        builder.HasOne(v => v.Documentation)
            .WithMany()
            .HasForeignKey(v => v.DocumentationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
