using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Qualetro.Shared.Data;

public static class ModuleDbContextExtensions
{
    /// <summary>
    /// Each module gets its own migrations history table inside schemaName, so modules sharing one
    /// database don't overwrite each other's migration records.
    /// </summary>
    public static IServiceCollection AddModuleDbContext<TContext>(
        this IServiceCollection services,
        string connectionString,
        string schemaName,
        Action<DbContextOptionsBuilder>? configureExtra = null)
        where TContext : DbContext
    {
        var sqlite = IsSqlite(connectionString);
        services.AddDbContext<TContext>((serviceProvider, options) =>
         {
             if (sqlite)
             {
                 // Stand-in where SQL Server cannot run: one SQLite file per module, with the
                 // model adapted to SQLite.
                 options.UseSqlite(ModuleSqliteConnectionString(connectionString, schemaName));
                 options.ReplaceService<Microsoft.EntityFrameworkCore.Infrastructure.IModelCustomizer, SqliteModelCustomizer>();
                 options.AddInterceptors(SqliteRowVersionInterceptor.Instance);
             }
             else
             {
                 options.UseSqlServer(connectionString, sqlOptions =>
                 {
                     sqlOptions.MigrationsHistoryTable("__EFMigrationsHistory", schemaName);
                     // Retrying execution strategies reject user-started transactions unless they run
                     // through the strategy, so callers opening transactions must wrap them
                     // accordingly.
                     sqlOptions.EnableRetryOnFailure(maxRetryCount: 3);
                 });
             }
             // GetRequiredService (not GetService) so a consumer that
             // did not register the interceptor fails loudly at construction rather
             // than silently running without slow-query detection.
             options.AddInterceptors(serviceProvider.GetRequiredService<SlowQueryInterceptor>());
             // Without this factory EF caches one model per context type, and whichever filter
             // shape built first would be served to every instance.
             options.ReplaceService<Microsoft.EntityFrameworkCore.Infrastructure.IModelCacheKeyFactory, TenantModelCacheKeyFactory>();
             // Runs last so a caller can override anything configured above.
             configureExtra?.Invoke(options);
         }, contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        return services;
    }

    /// <summary>
    /// True for a SQLite connection string (a <c>.db</c> file, no SQL Server server or catalog),
    /// which selects the SQLite stand-in instead of SQL Server.
    /// </summary>
    public static bool IsSqlite(string connectionString) =>
        !string.IsNullOrWhiteSpace(connectionString)
        && connectionString.Contains(".db", StringComparison.OrdinalIgnoreCase)
        && !connectionString.Contains("Server=", StringComparison.OrdinalIgnoreCase)
        && !connectionString.Contains("Initial Catalog", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The module's own SQLite file beside the configured one: <c>Data Source=x.db</c> becomes
    /// <c>Data Source=x.{schemaName}.db</c>, so module tables never collide.
    /// </summary>
    public static string ModuleSqliteConnectionString(string connectionString, string schemaName)
    {
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString);
        var dataSource = builder.DataSource;
        var extension = Path.GetExtension(dataSource);
        builder.DataSource = dataSource[..^extension.Length] + "." + schemaName + extension;
        return builder.ToString();
    }
}
