namespace Qualetro.Modules.Projects.Infrastructure.Data.Configurations;

using Qualetro.Modules.Projects.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// EF Core fluent configuration for `ProjectSettings`.
/// </summary>
/// <remarks>
/// One row per project — `HasIndex(ProjectId).IsUnique()` enforces the
/// 1:1 relationship at the DB level.
///
/// All bool columns carry a default of `true`.
/// </remarks>
public class ProjectSettingsConfiguration : IEntityTypeConfiguration<ProjectSettings>
{
    /// <summary>
    /// The unique index on ProjectId below, together with the one-to-one relation, allows at most
    /// one settings row per project.
    /// </summary>
    public void Configure(EntityTypeBuilder<ProjectSettings> builder)
    {
        builder.ToTable("ProjectSettings");

        builder.HasKey(s => s.Id);

        builder.HasIndex(s => s.PublicId).IsUnique();
        builder.HasIndex(s => s.ProjectId).IsUnique();
        builder.HasIndex(s => s.OrganizationId);

        // Defaults apply when a row is inserted without the column, giving "json", 30 seconds and
        // all features enabled.
        builder.Property(s => s.DefaultResponseFormat)
            .HasMaxLength(20)
            .HasDefaultValue("json");

        // Whole seconds; the default is 30.
        builder.Property(s => s.RequestTimeoutSeconds)
            .HasDefaultValue(30);

        builder.Property(s => s.EnableMockServer).HasDefaultValue(true);
        builder.Property(s => s.EnableApiTesting).HasDefaultValue(true);
        builder.Property(s => s.EnableAutoDocumentation).HasDefaultValue(true);

        // One settings row per project, cascade-deleted with the project.
        builder.HasOne(s => s.Project)
            .WithOne(p => p.Settings)
            .HasForeignKey<ProjectSettings>(s => s.ProjectId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
