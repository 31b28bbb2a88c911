using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Configurations;

public class SpecDependencyConfiguration : IEntityTypeConfiguration<SpecDependency>
{
    public void Configure(EntityTypeBuilder<SpecDependency> builder)
    {
        builder.ToTable("SpecDependencies");
        builder.HasKey(d => d.Id);
        // Serves listing a source spec's dependencies inside one organization.
        builder.HasIndex(d => new { d.OrganizationId, d.SourceSpecId });
        // Serves the reverse question: which dependencies point at a given spec.
        builder.HasIndex(d => d.TargetSpecId);
        // The enums below are stored as their names in at most 20 characters, so renaming a member
        // breaks existing rows.
        builder.Property(d => d.TargetType).HasConversion<string>().HasMaxLength(20);
        builder.Property(d => d.Criticality).HasConversion<string>().HasMaxLength(20);
        builder.Property(d => d.DependencyType).HasConversion<string>().HasMaxLength(20);
        builder.Property(d => d.Source).HasConversion<string>().HasMaxLength(20);
        builder.Property(d => d.Status).HasConversion<string>().HasMaxLength(20);
        builder.Property(d => d.DiscoveredFrom).HasConversion<string>().HasMaxLength(20);
        builder.Property(d => d.Purpose).HasMaxLength(1000);

        // Deleting an external service removes the dependencies on it.
        builder.HasOne(d => d.ExternalService).WithMany()
            .HasForeignKey(d => d.ExternalServiceId)
            .OnDelete(DeleteBehavior.Cascade);
        // Deleting a dependency deletes its endpoint rows.
        builder.HasMany(d => d.Endpoints).WithOne()
            .HasForeignKey(e => e.SpecDependencyId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

public class SpecDependencyEndpointConfiguration : IEntityTypeConfiguration<SpecDependencyEndpoint>
{
    public void Configure(EntityTypeBuilder<SpecDependencyEndpoint> builder)
    {
        builder.ToTable("SpecDependencyEndpoints");
        builder.HasKey(e => e.Id);
        // Holds upper-cased HTTP methods of up to 10 characters.
        builder.Property(e => e.Method).HasMaxLength(10);
        builder.Property(e => e.Path).HasMaxLength(2000);
    }
}
