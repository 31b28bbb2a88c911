using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;
using System.Reflection;

namespace Qualetro.Modules.MockServer.Infrastructure.Data;

/// <summary>
/// Database context for MockServer module entities.
/// </summary>
public class MockServerDbContext : AuditableDbContext
{
    /// <summary>
    /// The database schema name for MockServer module tables.
    /// </summary>
    public const string SchemaName = "mock";

    /// <summary>
    /// Initializes a new instance of the <see cref="MockServerDbContext"/> class.
    /// </summary>
    public MockServerDbContext(DbContextOptions<MockServerDbContext> options, ITenantContext? tenant = null)
        : base(options, tenant)
    {
    }

    /// <summary>
    /// Gets the mock servers table.
    /// </summary>
    public DbSet<Domain.Entities.MockServer> MockServers => Set<Domain.Entities.MockServer>();

    /// <summary>
    /// Gets the mock rules table.
    /// </summary>
    public DbSet<MockRule> MockRules => Set<MockRule>();

    /// <summary>
    /// Gets the mock request logs table.
    /// </summary>
    public DbSet<MockRequestLog> MockRequestLogs => Set<MockRequestLog>();

    /// <summary>
    /// Gets the smart mock matching rules table.
    /// </summary>
    public DbSet<SmartMockMatchingRuleEntity> SmartMockMatchingRules => Set<SmartMockMatchingRuleEntity>();

    /// <summary>
    /// Gets the organization mock-server defaults table.
    /// </summary>
    public DbSet<OrgMockServerDefaults> OrgMockServerDefaults => Set<OrgMockServerDefaults>();

    /// <summary>
    /// Gets the org built-in rule overrides table.
    /// </summary>
    public DbSet<OrgBuiltInRuleOverride> OrgBuiltInRuleOverrides => Set<OrgBuiltInRuleOverride>();

    /// <summary>
    /// Gets the org custom smart rules table.
    /// </summary>
    public DbSet<OrgSmartMockMatchingRule> OrgSmartMockMatchingRules => Set<OrgSmartMockMatchingRule>();

    /// <summary>
    /// Gets the MockServer usage records table.
    /// </summary>
    public DbSet<MockUsageRecord> UsageRecords => Set<MockUsageRecord>();

    /// <summary>
    /// Gets the MockServer usage counters table.
    /// </summary>
    public DbSet<MockUsageCounter> UsageCounters => Set<MockUsageCounter>();

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The default schema is set before the base configuration runs, so every table mapped here
        // or in the base class lands in the mock schema unless a configuration names another
        // schema explicitly.
        modelBuilder.HasDefaultSchema(SchemaName);

        // The base context is configured before this assembly's entity configurations, so those
        // configurations are applied afterwards and take precedence where both set the same thing.
        base.OnModelCreating(modelBuilder);

        // Every IEntityTypeConfiguration in this assembly is picked up, so a new configuration
        // class takes effect without registering it here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(MockServerDbContext).Assembly);
    }
}
