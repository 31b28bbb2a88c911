using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Data;

/// <summary>
/// The service catalog's context: external services, spec dependencies, discovery runs, health
/// analyses with their findings, and scorecards, all in the <c>servicecatalog</c> schema. Specs,
/// endpoints and projects are read through the other modules' contracts, never joined here.
/// </summary>
public class ServiceCatalogDbContext : AuditableDbContext
{
    public const string SchemaName = "servicecatalog";

    /// <summary>
    /// The tenant is optional; the design-time factory passes none.
    /// </summary>
    public ServiceCatalogDbContext(DbContextOptions<ServiceCatalogDbContext> options, ITenantContext? tenant = null)
        : base(options, tenant)
    {
    }

    public DbSet<ExternalService> ExternalServices => Set<ExternalService>();
    public DbSet<SpecDependency> SpecDependencies => Set<SpecDependency>();
    public DbSet<SpecDependencyEndpoint> SpecDependencyEndpoints => Set<SpecDependencyEndpoint>();
    public DbSet<DependencyDiscoveryRun> DependencyDiscoveryRuns => Set<DependencyDiscoveryRun>();
    public DbSet<HealthAnalysis> HealthAnalyses => Set<HealthAnalysis>();
    public DbSet<ArchitectureFinding> ArchitectureFindings => Set<ArchitectureFinding>();
    public DbSet<ServiceScorecard> ServiceScorecards => Set<ServiceScorecard>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Tables without an explicit schema land in servicecatalog, the same schema that
        // InitialCreate drops from.
        modelBuilder.HasDefaultSchema(SchemaName);
        base.OnModelCreating(modelBuilder);
        // Picks up every IEntityTypeConfiguration in this assembly, so a new configuration class
        // needs no registration here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ServiceCatalogDbContext).Assembly);
    }
}

public class ServiceCatalogDbContextFactory : IDesignTimeDbContextFactory<ServiceCatalogDbContext>
{
    /// <summary>
    /// Used by EF Core tooling and by InitialCreate to build a context outside the running
    /// application.
    /// </summary>
    public ServiceCatalogDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ServiceCatalogDbContext>();
        optionsBuilder.UseSqlServer(
            "Server=localhost;Database=Qualetro;Trusted_Connection=True;",
            options => options.MigrationsHistoryTable("__EFMigrationsHistory", ServiceCatalogDbContext.SchemaName));

        // Built with no tenant context.
        return new ServiceCatalogDbContext(optionsBuilder.Options);
    }
}
