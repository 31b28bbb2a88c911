using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Data;

/// <summary>
/// The monitoring module's context: monitors, their checks, alerts, incidents, maintenance
/// windows, alert policies and settings, all in the <c>monitoring</c> schema (see the
/// InitialCreate migration).
/// </summary>
public class MonitoringDbContext : AuditableDbContext
{
    /// <summary>
    /// This schema name is used both for the default schema and for the migrations history table.
    /// </summary>
    public const string SchemaName = "monitoring";

    /// <summary>
    /// The tenant defaults to null so the design-time factory can build the context from options alone.
    /// </summary>
    public MonitoringDbContext(DbContextOptions<MonitoringDbContext> options, ITenantContext? tenant = null)
        : base(options, tenant)
    {
    }

    public DbSet<Monitor> Monitors => Set<Monitor>();
    public DbSet<MonitorCheck> MonitorChecks => Set<MonitorCheck>();
    public DbSet<MonitorAlert> MonitorAlerts => Set<MonitorAlert>();
    public DbSet<SchemaValidationResult> SchemaValidationResults => Set<SchemaValidationResult>();
    public DbSet<Incident> Incidents => Set<Incident>();
    public DbSet<IncidentEvent> IncidentEvents => Set<IncidentEvent>();
    public DbSet<MaintenanceWindow> MaintenanceWindows => Set<MaintenanceWindow>();
    public DbSet<MonitoringSettings> MonitoringSettings => Set<MonitoringSettings>();
    public DbSet<AlertPolicy> AlertPolicies => Set<AlertPolicy>();
    public DbSet<AlertPolicyRule> AlertPolicyRules => Set<AlertPolicyRule>();
    public DbSet<AlertPolicyAssignment> AlertPolicyAssignments => Set<AlertPolicyAssignment>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The default schema is set first. Configurations from this assembly run after the base
        // model, so they win where both set the same thing.
        modelBuilder.HasDefaultSchema(SchemaName);
        base.OnModelCreating(modelBuilder);
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(MonitoringDbContext).Assembly);
    }
}

/// <summary>
/// Used only by the EF design-time tools. It builds a context without a tenant and with a fixed
/// local connection string.
/// </summary>
public class MonitoringDbContextFactory : IDesignTimeDbContextFactory<MonitoringDbContext>
{
    public MonitoringDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<MonitoringDbContext>();
        optionsBuilder.UseSqlServer(
            "Server=localhost;Database=Qualetro;Trusted_Connection=True;",
            options => options.MigrationsHistoryTable("__EFMigrationsHistory", MonitoringDbContext.SchemaName));

        return new MonitoringDbContext(optionsBuilder.Options);
    }
}
