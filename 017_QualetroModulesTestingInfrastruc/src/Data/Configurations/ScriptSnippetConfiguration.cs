/*
 * Configures how ScriptSnippet rows are stored in ScriptSnippets: a required name of up to 200
 * characters, required unbounded code, an optional description and tags, a usage counter
 * defaulting to 0, and indexes on organization, project and public id. A filtered unique index
 * keeps snippet names unique per project among rows with IsDeleted = 0.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Configurations;

public class ScriptSnippetConfiguration : IEntityTypeConfiguration<ScriptSnippet>
{
    public void Configure(EntityTypeBuilder<ScriptSnippet> builder)
    {
        builder.ToTable("ScriptSnippets");
        builder.HasIndex(x => x.OrganizationId);
        builder.HasKey(s => s.Id);

        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(s => s.Description)
            .HasMaxLength(1000);

        builder.Property(s => s.Code)
            .IsRequired();

        // All tags share this one column of up to 2000 characters.
        builder.Property(s => s.Tags)
            .HasMaxLength(2000);

        // Default value for UsageCount
        builder.Property(s => s.UsageCount)
            .IsRequired()
            .HasDefaultValue(0);

        builder.HasIndex(s => s.PublicId)
            .IsUnique();

        // Index on ProjectId for efficient project-scoped queries
        builder.HasIndex(s => s.ProjectId);

        // Unique index to prevent duplicate snippet names within the same project (only non-deleted)
        builder.HasIndex(s => new { s.ProjectId, s.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");
    }
}
