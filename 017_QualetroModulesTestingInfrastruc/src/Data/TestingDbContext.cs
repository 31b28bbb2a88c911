/*
 * Exposes the Testing module's entities as queryable sets on a tenant-aware auditable context and
 * builds its model in a fixed order: default schema, then base configuration, then this assembly's
 * configurations.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Testing.Infrastructure.Data;

/// <summary>
/// Testing module's EF Core DbContext. Lives in the `testing` SQL schema, set as
/// the model's default schema; entity configurations are picked up from this assembly.
/// </summary>
public class TestingDbContext : AuditableDbContext
{
    /// <summary>
    /// Public so the design-time factory can put the migrations history table in the same schema as
    /// the tables.
    /// </summary>
    public const string SchemaName = "testing";

    /// <summary>
    /// The tenant is optional; the design-time factory builds the context with options only, so the
    /// tenant stays null there.
    /// </summary>
    public TestingDbContext(
        DbContextOptions<TestingDbContext> options,
        ITenantContext? tenant = null)
        : base(options, tenant)
    {
    }

    /// <summary>
    /// Each property calls Set on every access rather than holding a field, so the context owns the
    /// set instances.
    /// </summary>
    public DbSet<EnvironmentAuthConfig> EnvironmentAuthConfigs => Set<EnvironmentAuthConfig>();
    public DbSet<OAuth2Token> OAuth2Tokens => Set<OAuth2Token>();
    public DbSet<TestSuiteFolder> TestSuiteFolders => Set<TestSuiteFolder>();
    public DbSet<TestSuite> TestSuites => Set<TestSuite>();
    public DbSet<TestCase> TestCases => Set<TestCase>();
    public DbSet<RequestConfig> RequestConfigs => Set<RequestConfig>();
    public DbSet<RequestHeader> RequestHeaders => Set<RequestHeader>();
    public DbSet<Assertion> Assertions => Set<Assertion>();
    public DbSet<ResponseExtraction> ResponseExtractions => Set<ResponseExtraction>();
    public DbSet<TestRun> TestRuns => Set<TestRun>();
    public DbSet<TestResult> TestResults => Set<TestResult>();
    public DbSet<TestSchedule> TestSchedules => Set<TestSchedule>();
    public DbSet<TestDataSet> TestDataSets => Set<TestDataSet>();
    public DbSet<ScenarioFolder> ScenarioFolders => Set<ScenarioFolder>();
    public DbSet<TestScenario> TestScenarios => Set<TestScenario>();
    public DbSet<ScenarioStep> ScenarioSteps => Set<ScenarioStep>();
    public DbSet<TestScenarioRun> TestScenarioRuns => Set<TestScenarioRun>();
    public DbSet<ScenarioStepResult> ScenarioStepResults => Set<ScenarioStepResult>();
    public DbSet<SharedReport> SharedReports => Set<SharedReport>();
    public DbSet<ScriptSnippet> ScriptSnippets => Set<ScriptSnippet>();
    public DbSet<Fixture> Fixtures => Set<Fixture>();
    public DbSet<FixtureVersion> FixtureVersions => Set<FixtureVersion>();
    public DbSet<ProjectFixtureImport> ProjectFixtureImports => Set<ProjectFixtureImport>();
    public DbSet<Seed> Seeds => Set<Seed>();
    public DbSet<Snapshot> Snapshots => Set<Snapshot>();
    public DbSet<TestingSettings> TestingSettings => Set<TestingSettings>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasDefaultSchema(SchemaName);
        base.OnModelCreating(modelBuilder);
        // This runs after the base call, so where both configure the same entity setting, this
        // assembly's configuration is applied last and takes effect.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(TestingDbContext).Assembly);
    }
}
