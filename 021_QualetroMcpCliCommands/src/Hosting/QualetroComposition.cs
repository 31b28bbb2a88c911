using System.Net;
using System.Reflection;
using DnsClient;
using FluentValidation;
using Hangfire;
using Hangfire.InMemory;
using Hangfire.Storage.SQLite;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Qualetro.Mcp;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.ApiDesign.Infrastructure;
using Qualetro.Modules.Dashboard.Infrastructure;
using Qualetro.Modules.Documentation.Infrastructure;
using Qualetro.Modules.MockServer.Infrastructure;
using Qualetro.Modules.Monitoring.Infrastructure;
using Qualetro.Modules.Identity.Infrastructure;
using Qualetro.Modules.Notifications.Infrastructure;
using Qualetro.Modules.Projects.Infrastructure;
using Qualetro.Modules.Security.Infrastructure;
using Qualetro.Modules.ServiceCatalog.Infrastructure;
using Qualetro.Modules.Testing.Infrastructure;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Behaviors;
using Qualetro.Shared.Caching;
using Qualetro.Shared.Data;
using Qualetro.Shared.Extensions;
using Qualetro.Shared.Security;
using Qualetro.Stubs.Auth0;
using Qualetro.Stubs.Billing;

namespace Qualetro.Mcp.Cli.Hosting;

/// <summary>
/// The program's composition: every compiled module through its own <c>Add…</c> extension, the
/// shared kernel's services, MediatR with the shared pipeline behaviours, Hangfire (SQLite storage on the
/// SQLite stand-in, else in-memory), and the stand-ins for what has no part.
/// </summary>
public static class QualetroComposition
{
    /// <summary>The assemblies whose MediatR handlers and validators the program registers.</summary>
    public static IReadOnlyList<Assembly> HandlerAssemblies { get; } =
    [
        typeof(Qualetro.Shared.CQRS.ICommand).Assembly,
        typeof(McpSessionStore).Assembly,
        typeof(Qualetro.Modules.Monitoring.Contracts.IMonitoringModule).Assembly,
        typeof(IBillingModule).Assembly,
        typeof(Qualetro.Modules.Notifications.Contracts.INotificationsModule).Assembly,
        typeof(Qualetro.Modules.Identity.Contracts.IIdentityModule).Assembly,
        typeof(Qualetro.Modules.ApiDesign.Contracts.IApiDesignModule).Assembly,
        typeof(Qualetro.Modules.Projects.Contracts.IProjectsModule).Assembly,
        typeof(Qualetro.Modules.Testing.Contracts.ITestingModule).Assembly,
        typeof(Qualetro.Modules.ServiceCatalog.Contracts.IServiceCatalogModule).Assembly,
        typeof(Qualetro.Modules.Documentation.Contracts.IDocumentationModule).Assembly,
        typeof(Qualetro.Modules.Dashboard.Contracts.Dtos.DashboardStatsDto).Assembly,
        typeof(Qualetro.Modules.MockServer.Contracts.IMockServerModule).Assembly,
        typeof(Qualetro.Modules.Security.Contracts.ISecurityModule).Assembly,
        ProjectsInfrastructureExtensions.HandlersAssembly,
        IdentityInfrastructureExtensions.HandlersAssembly,
        DocumentationInfrastructureExtensions.HandlersAssembly,
        TestingInfrastructureExtensions.HandlersAssembly,
        NotificationsInfrastructureExtensions.HandlersAssembly,
        MonitoringInfrastructureExtensions.HandlersAssembly,
        ApiDesignInfrastructureExtensions.HandlersAssembly,
        MockServerInfrastructureExtensions.HandlersAssembly,
        DashboardInfrastructureExtensions.HandlersAssembly,
        SecurityInfrastructureExtensions.HandlersAssembly,
        ServiceCatalogInfrastructureExtensions.HandlersAssembly,
        typeof(UnpaidBillingModule).Assembly,
    ];

    /// <summary>
    /// A host with the modules registered, configured from <c>appsettings.json</c> beside the
    /// program and the environment (<c>ConnectionStrings__DefaultConnection</c>, ...). Every log
    /// line goes to stderr, so stdout stays free for the protocol.
    /// </summary>
    public static HostApplicationBuilder CreateHostBuilder()
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
        builder.Services.Configure<Microsoft.Extensions.Logging.Console.ConsoleLoggerOptions>(
            o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.Services.AddQualetroModules(builder.Configuration);
        return builder;
    }

    /// <summary>Registers the modules and everything they need from the host.</summary>
    public static IServiceCollection AddQualetroModules(this IServiceCollection services, IConfiguration configuration)
    {
        // Shared kernel.
        services.AddRegionContext();
        services.AddEnvironmentContext();
        services.AddMemoryCache();
        services.AddDistributedMemoryCache();
        // The output-cache store that write handlers and OutputCacheEvictionBehavior evict from.
        services.AddOutputCache();
        services.AddHttpClient();
        services.AddHttpContextAccessor();
        services.AddSingleton<SlowQueryInterceptor>();
        services.AddScoped<RequestProjectCache>();
        services.AddScoped<IResourceAuthorizationService, ResourceAuthorizationService>();
        services.AddSingleton<ICacheInvalidationBus, InProcessCacheInvalidationBus>();
        services.AddSingleton<ICacheHitRateTracker, CacheHitRateTracker>();

        // Stored secrets stay readable across runs: the data-protection keys are kept on disk.
        services.AddDataProtection()
            .SetApplicationName("qualetro")
            .PersistKeysToFileSystem(new DirectoryInfo(DataProtectionKeysPath(configuration)));
        services.AddSingleton<ISecretEncryptionService, DataProtectionSecretEncryptionService>();

        // MediatR with the shared behaviours: authorization first, then validation, then the
        // output-cache eviction after the handler.
        services.AddMediatR(cfg =>
        {
            cfg.RegisterServicesFromAssemblies([.. HandlerAssemblies]);
            cfg.AddOpenBehavior(typeof(AuthorizationBehavior<,>));
            cfg.AddOpenBehavior(typeof(ValidationBehavior<,>));
            cfg.AddOpenBehavior(typeof(OutputCacheEvictionBehavior<,>));
        });
        services.AddValidatorsFromAssemblies(HandlerAssemblies, includeInternalTypes: true);

        // Background jobs on this host's own storage: on the SQLite stand-in a SQLite file beside
        // the module files, so recurring jobs outlive a restart; else in memory. Hangfire's global
        // storage and activator are process-wide, so its clients, recurring jobs and server take
        // them from the container.
        var jobsConnection = configuration.GetConnectionString("DefaultConnection");
        JobStorage jobStorage = jobsConnection is not null && ModuleDbContextExtensions.IsSqlite(jobsConnection)
            ? new SQLiteStorage(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(
                ModuleDbContextExtensions.ModuleSqliteConnectionString(jobsConnection, "hangfire")).DataSource, new SQLiteStorageOptions())
            : new InMemoryStorage();
        services.AddSingleton(jobStorage);
        services.AddSingleton<JobActivator>(sp => new Hangfire.AspNetCore.AspNetCoreJobActivator(sp.GetRequiredService<IServiceScopeFactory>()));
        services.AddHangfire(cfg => cfg.UseStorage(jobStorage));
        // The server works every queue the modules enqueue to (monitor checks, scheduled tests, e-mail).
        services.AddHangfireServer(o => o.Queues = ["default", "monitoring-checks", "scheduled-tests", "email"]);

        // Stand-ins (stubs/): billing has no part; it answers unpaid (Free plan). Auth0 is not
        // here: Identity's management client (named after IAuth0ManagementService) talks to a
        // local handler that knows the configured Auth0 client.
        services.AddSingleton<IBillingModule, UnpaidBillingModule>();
        services.AddSingleton(new LocalAuth0ManagementHandler(
            configuration["Auth0:ManagementApiClientId"] ?? "", configuration["Auth0:ManagementApiClientSecret"] ?? ""));
        services.AddHttpClient("IAuth0ManagementService")
            .ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<LocalAuth0ManagementHandler>());
        // Slack's OAuth endpoints: a local handler that knows the configured Slack app.
        services.AddSingleton(new Qualetro.Stubs.Slack.LocalSlackOAuthHandler(
            configuration["SlackOAuth:ClientId"] ?? "", configuration["SlackOAuth:ClientSecret"] ?? ""));
        services.AddHttpClient("SlackOAuth")
            .ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<Qualetro.Stubs.Slack.LocalSlackOAuthHandler>());

        // DNS lookups (custom domains) go to Dns:NameServer (address:port) when it is set, such as
        // the DNS stand-in (stubs/), else to the system's name servers.
        if (IPEndPoint.TryParse(configuration["Dns:NameServer"] ?? "", out var nameServer))
            services.AddSingleton<ILookupClient>(new LookupClient(new LookupClientOptions(nameServer) { UseCache = false }));

        // Modules, each through its own extension.
        services.AddProjectsInfrastructure(configuration);
        services.AddIdentityInfrastructure(configuration);
        services.AddDocumentationInfrastructure(configuration);
        services.AddTestingInfrastructure(configuration);
        services.AddNotificationsInfrastructure(configuration);
        services.AddMonitoringInfrastructure(configuration);
        services.AddApiDesignInfrastructure(configuration);
        services.AddMockServerInfrastructure(configuration);
        services.AddDashboardInfrastructure(configuration);
        services.AddSecurityInfrastructure(configuration);
        services.AddServiceCatalogInfrastructure(configuration);

        return services.AddDbContextTypes();
    }

    /// <summary>
    /// <c>DataProtection:KeysPath</c>, else a folder beside a SQLite database, else the user's
    /// local application data.
    /// </summary>
    private static string DataProtectionKeysPath(IConfiguration configuration)
    {
        var configured = configuration["DataProtection:KeysPath"];
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        if (connectionString is not null && ModuleDbContextExtensions.IsSqlite(connectionString))
        {
            var dataSource = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString).DataSource;
            return Path.GetFullPath(dataSource) + ".keys";
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "qualetro", "keys");
    }

    /// <summary>
    /// On the SQLite stand-in, creates each module's tables from its model (each module has its
    /// own file, so EnsureCreated works per DbContext). SQL Server keeps its migrations.
    /// </summary>
    public static async Task EnsureSqliteDatabasesAsync(IServiceProvider services, IConfiguration configuration, CancellationToken ct = default)
    {
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        if (connectionString is null || !ModuleDbContextExtensions.IsSqlite(connectionString))
            return;

        var contextTypes = services.GetRequiredService<DbContextTypes>().Types;
        using var scope = services.CreateScope();
        foreach (var type in contextTypes)
        {
            var db = (DbContext)scope.ServiceProvider.GetRequiredService(type);
            await db.Database.EnsureCreatedAsync(ct);
        }
    }

    /// <summary>Records the DbContext types that the modules registered (for EnsureCreated).</summary>
    private static IServiceCollection AddDbContextTypes(this IServiceCollection services)
    {
        var types = services
            .Select(d => d.ServiceType)
            .Where(t => typeof(DbContext).IsAssignableFrom(t) && t != typeof(DbContext))
            .Distinct()
            .ToList();
        return services.AddSingleton(new DbContextTypes(types));
    }

    public sealed record DbContextTypes(IReadOnlyList<Type> Types);
}
