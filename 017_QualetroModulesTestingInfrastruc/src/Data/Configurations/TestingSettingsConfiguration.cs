using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class TestingSettingsConfiguration : IEntityTypeConfiguration<TestingSettings>
{
    public void Configure(EntityTypeBuilder<TestingSettings> builder)
    {
        builder.ToTable("TestingSettings");
        builder.HasKey(s => s.Id);
        // Unique, so each project has at most one settings row; a second insert for the same
        // project fails.
        builder.HasIndex(s => s.ProjectId).IsUnique();
        builder.HasIndex(s => s.OrganizationId);
        // Saved as the enum name in up to 20 characters, so longer member names won't fit; missing
        // values default to AllowNulls.
        builder.Property(s => s.SchemaNullMode).IsRequired().HasDefaultValue(SchemaNullMode.AllowNulls).ValueGeneratedNever().HasConversion<string>().HasMaxLength(20);
    }
}
