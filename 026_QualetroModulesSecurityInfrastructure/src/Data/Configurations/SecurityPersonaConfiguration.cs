using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Security.Domain.Entities;

namespace Qualetro.Modules.Security.Infrastructure.Data.Configurations;

public class SecurityPersonaConfiguration : IEntityTypeConfiguration<SecurityPersona>
{
    public void Configure(EntityTypeBuilder<SecurityPersona> builder)
    {
        builder.ToTable("Personas");
        builder.HasKey(p => p.Id);
        // Not unique: the schema itself lets two personas of one project share a name; the index
        // only speeds lookups.
        builder.HasIndex(p => new { p.ProjectId, p.Name });
        builder.Property(p => p.Name).IsRequired().HasMaxLength(100);
        builder.Property(p => p.Description).HasMaxLength(2000);
    }
}
