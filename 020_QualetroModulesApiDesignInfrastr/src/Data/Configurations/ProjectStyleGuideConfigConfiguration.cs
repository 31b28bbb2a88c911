/*
 * Maps per-project style guide configs to the ProjectStyleGuideConfigs table. The unique ProjectId
 * index allows at most one config row per project, and PublicId is unique across all rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class ProjectStyleGuideConfigConfiguration : IEntityTypeConfiguration<ProjectStyleGuideConfig>
{
    public void Configure(EntityTypeBuilder<ProjectStyleGuideConfig> builder)
    {
        builder.ToTable("ProjectStyleGuideConfigs");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(p => p.Id);

        builder.HasIndex(p => p.ProjectId).IsUnique();
        builder.HasIndex(p => p.PublicId).IsUnique();
    }
}
