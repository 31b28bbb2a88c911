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
        services.AddDbContext<TContext>((serviceProvider, options) =>
         {
             options.UseSqlServer(connectionString, sqlOptions =>
             {
                 sqlOptions.MigrationsHistoryTable("__EFMigrationsHistory", schemaName);
                 // Retrying execution strategies reject user-started transactions unless they run
                 // through the strategy, so callers opening transactions must wrap them
                 // accordingly.
                 sqlOptions.EnableRetryOnFailure(maxRetryCount: 3);
             });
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
}
