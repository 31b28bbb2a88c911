/*
 * Provides the Entity Framework Core context for the projects module. It puts every table in the
 * "projects" schema and inherits tenant-aware setup from AuditableDbContext. It also carries an
 * optional request-scoped project cache that the resolution extensions consult before querying. A
 * design-time factory builds the context for EF tooling against SQL Server, keeping the migrations
 * history table in the same schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Projects.Infrastructure.Data;

public class ProjectsDbContext : AuditableDbContext
{
    public const string SchemaName = "projects";

    /// <summary>
    /// Tenant and cache default to null so the context can be created without them, as the
    /// design-time factory does.
    /// </summary>
    public ProjectsDbContext(
        DbContextOptions<ProjectsDbContext> options,
        ITenantContext tenant = null,
        RequestProjectCache requestProjectCache = null)
        : base(options, tenant)
    {
        RequestProjectCache = requestProjectCache;
    }

    /// <summary>
    /// Read-only and possibly null, so callers reach it with null-conditional access.
    /// </summary>
    public RequestProjectCache RequestProjectCache { get; }

    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on access rather than holding a stored field.
    /// </summary>
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<ProjectEnvironment> Environments => Set<ProjectEnvironment>();
    public DbSet<EnvironmentVariable> EnvironmentVariables => Set<EnvironmentVariable>();
    public DbSet<ProjectSettings> ProjectSettings => Set<ProjectSettings>();
    public DbSet<OrgVariable> OrgVariables => Set<OrgVariable>();
    public DbSet<PersonalVariable> PersonalVariables => Set<PersonalVariable>();
    public DbSet<SecretAuditLog> SecretAuditLogs => Set<SecretAuditLog>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasDefaultSchema(SchemaName);
        base.OnModelCreating(modelBuilder);
        // Runs after the base setup, so entity configurations in this assembly are applied last
        // and can refine what the base context configured.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ProjectsDbContext).Assembly);
    }
}

public class ProjectsDbContextFactory : IDesignTimeDbContextFactory<ProjectsDbContext>
{
    public ProjectsDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ProjectsDbContext>();
        optionsBuilder.UseSqlServer(
            "Server=localhost;Database=Qualetro;Trusted_Connection=True;",
            options => options.MigrationsHistoryTable("__EFMigrationsHistory", ProjectsDbContext.SchemaName));

        // Built without a tenant or cache, so both are null at design time.
        return new ProjectsDbContext(optionsBuilder.Options);
    }
}
