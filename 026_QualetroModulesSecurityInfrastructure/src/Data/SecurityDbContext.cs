using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Security.Infrastructure.Data;

/// <summary>
/// The security module's context: scan profiles, scan runs, personas, findings with their status
/// history, and the daily score snapshots, all in the <c>security</c> schema.
/// </summary>
public class SecurityDbContext : AuditableDbContext
{
    public const string SchemaName = "security";

    public SecurityDbContext(DbContextOptions<SecurityDbContext> options, ITenantContext? tenant = null)
        : base(options, tenant)
    {
    }

    public DbSet<ScanProfile> ScanProfiles => Set<ScanProfile>();
    public DbSet<ScanRun> ScanRuns => Set<ScanRun>();
    public DbSet<SecurityPersona> Personas => Set<SecurityPersona>();
    public DbSet<SecurityFinding> Findings => Set<SecurityFinding>();
    public DbSet<FindingStatusHistory> FindingStatusHistory => Set<FindingStatusHistory>();
    public DbSet<SecurityScoreSnapshot> ScoreSnapshots => Set<SecurityScoreSnapshot>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Every table without its own schema goes to security, keeping this module's tables apart
        // from those of other contexts in the same database.
        modelBuilder.HasDefaultSchema(SchemaName);
        base.OnModelCreating(modelBuilder);
        // Picks up every entity configuration in this assembly, so a new configuration class needs
        // no registration here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(SecurityDbContext).Assembly);
    }
}

/// <summary>
/// Used by the EF Core tools at design time, for example to add migrations; it passes no tenant.
/// </summary>
public class SecurityDbContextFactory : IDesignTimeDbContextFactory<SecurityDbContext>
{
    public SecurityDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<SecurityDbContext>();
        optionsBuilder.UseSqlServer(
            "Server=localhost;Database=Qualetro;Trusted_Connection=True;",
            options => options.MigrationsHistoryTable("__EFMigrationsHistory", SecurityDbContext.SchemaName));

        return new SecurityDbContext(optionsBuilder.Options);
    }
}
