using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Services;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Data;

namespace Qualetro.Modules.Projects.Infrastructure;

/// <summary>
/// Registers the projects module's persistence and the services its handlers inject. MediatR
/// handlers (including the billing event handlers) are registered by the host's assembly scan.
/// </summary>
public static class ProjectsInfrastructureExtensions
{
    /// <summary>Assembly containing this module's MediatR handlers.</summary>
    public static Assembly HandlersAssembly => typeof(ProjectsInfrastructureExtensions).Assembly;

    /// <summary>
    /// Call once per host. Needs from the host: ISecretEncryptionService, ICurrentUserService,
    /// IBillingModule, IMonitoringModule, ISender/IPublisher and the resource authorization service.
    /// </summary>
    public static IServiceCollection AddProjectsInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        services.AddModuleDbContext<ProjectsDbContext>(connectionString!, ProjectsDbContext.SchemaName);

        // Cross-module facade and the project resolver the authorization pipeline uses.
        services.AddScoped<IProjectsModule, ProjectsModule>();
        services.AddScoped<IProjectIdResolver, ProjectIdResolver>();

        // Variables: resolution, import/export, secret audit.
        services.AddScoped<IVariableResolutionService, VariableResolutionService>();
        services.AddScoped<ISecretAuditService, SecretAuditService>();
        services.AddSingleton<IVariableImportService, VariableImportService>();
        services.AddSingleton<IVariableExportService, VariableExportService>();

        // Plan-cap project locking (billing events).
        services.AddScoped<IProjectLockService, ProjectLockService>();

        return services;
    }
}
