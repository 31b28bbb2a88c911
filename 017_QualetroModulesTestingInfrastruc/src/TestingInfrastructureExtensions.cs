using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Modules.Testing.Infrastructure.CrossModule;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Handlers;
using Qualetro.Modules.Testing.Infrastructure.Jobs;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Seeds;
using Qualetro.Modules.Testing.Infrastructure.Services.Snapshots;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Data;

namespace Qualetro.Modules.Testing.Infrastructure;

/// <summary>
/// Registers the testing module's persistence and the services its handlers inject. MediatR
/// handlers are registered by the host's assembly scan.
/// </summary>
public static class TestingInfrastructureExtensions
{
    /// <summary>Assembly containing this module's MediatR handlers.</summary>
    public static Assembly HandlersAssembly => typeof(TestingInfrastructureExtensions).Assembly;

    /// <summary>
    /// Call once per host. Needs from the host: ProjectsDbContext and IProjectsModule (projects
    /// infrastructure), IApiDesignModule and IArtifactSyncReviewQueue, IMockServerModule,
    /// IIdentityModule, IBillingModule, ISecretEncryptionService, ISender/IPublisher and Hangfire's
    /// IRecurringJobManager and IBackgroundJobClient.
    /// </summary>
    public static IServiceCollection AddTestingInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        services.AddModuleDbContext<TestingDbContext>(connectionString!, TestingDbContext.SchemaName);

        // Cross-module facade and the sub-resource resolver the authorization pipeline uses.
        services.AddScoped<ITestingModule, TestingModule>();
        services.AddScoped<ISubResourceProjectResolver, TestingSubResourceProjectResolver>();

        // Outbound HTTP: the proxy that sends test requests and the OAuth2 token client.
        services.AddHttpClient("ProxyClient");
        services.AddHttpClient(HttpProxyService.TimingClientName).ConfigurePrimaryHttpMessageHandler(() => HttpProxyService.CreateTimingHandler());
        services.AddHttpClient("OAuth2");
        services.AddScoped<IHttpProxyService, HttpProxyService>();

        // Request preparation and evaluation.
        services.AddScoped<ITestRequestPreparationService, TestRequestPreparationService>();
        services.AddScoped<IVariableSubstitutionService, VariableSubstitutionService>();
        services.AddScoped<IScriptExecutionService, ScriptExecutionService>();
        services.AddScoped<IAssertionEvaluationService, AssertionEvaluationService>();
        services.AddScoped<IResponseExtractionService, ResponseExtractionService>();
        services.AddScoped<IScenarioConditionEvaluator, ScenarioConditionEvaluator>();
        services.AddScoped<ITestRequestBodyGenerator, TestRequestBodyGenerator>();
        services.AddScoped<ITestEnvironmentResolver, TestEnvironmentResolver>();
        services.AddScoped<IReadOnlyEnvironmentGuardResolver, ReadOnlyEnvironmentGuardResolver>();

        // Auth: resolution, application and the per-scheme signers.
        services.AddScoped<IAuthConfigSerializer, AuthConfigSerializer>();
        services.AddScoped<IAuthResolutionService, AuthResolutionService>();
        services.AddScoped<ITestAuthApplicationService, TestAuthApplicationService>();
        services.AddScoped<IOAuth2TokenService, OAuth2TokenService>();
        services.AddScoped<IOAuth2TokenRefreshService, OAuth2TokenRefreshService>();
        services.AddScoped<IOAuth1SignatureService, OAuth1SignatureService>();
        services.AddScoped<IJwtGenerationService, JwtGenerationService>();
        services.AddScoped<IAwsSigV4SignatureService, AwsSigV4SignatureService>();
        services.AddScoped<IDigestAuthHandler, DigestAuthHandler>();
        services.AddScoped<IHawkAuthService, HawkAuthService>();
        services.AddScoped<INtlmAuthHandler, NtlmAuthHandler>();

        // Fixtures.
        services.AddScoped<IFixtureContentService, FixtureContentService>();
        services.AddScoped<IFixtureSchemaValidator, FixtureSchemaValidator>();
        services.AddScoped<IFixtureResolverService, FixtureResolverService>();
        services.AddScoped<IFixturePathParser, FixturePathParser>();
        services.AddScoped<IFixturePipeEngine, FixturePipeEngine>();
        services.AddScoped<IFixtureLimitService, DefaultFixtureLimitService>();

        // Seeds and snapshots.
        services.AddScoped<ISeedDryRunService, SeedDryRunService>();
        services.AddScoped<ISeedTestCaseExecutor, SeedTestCaseExecutor>();
        services.AddScoped<ISeedExecutionService, SeedExecutionService>();
        services.AddScoped<ISnapshotRestoreService, SnapshotRestoreService>();

        // Performance runs, schedules and live progress.
        services.AddScoped<IPerformanceTestExecutionService, PerformanceTestExecutionService>();
        services.AddScoped<IPerformanceMetricsService, PerformanceMetricsService>();
        services.AddScoped<IScheduledTestService, ScheduledTestService>();
        services.AddScoped<LoggingRunProgressReporter>();
        services.AddScoped<ISuiteRunProgressReporter>(sp => sp.GetRequiredService<LoggingRunProgressReporter>());
        services.AddScoped<IScenarioRunProgressReporter>(sp => sp.GetRequiredService<LoggingRunProgressReporter>());
        services.AddScoped<IPerformanceRunProgressReporter>(sp => sp.GetRequiredService<LoggingRunProgressReporter>());

        // Schema drift: the batch service and the Hangfire job that runs it after a spec publish.
        services.AddScoped<BatchSchemaDriftService>();
        services.AddScoped<SpecPublishedTestDriftJob>();

        return services;
    }
}
