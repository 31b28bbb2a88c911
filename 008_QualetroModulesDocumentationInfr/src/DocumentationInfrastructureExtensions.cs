using System.Reflection;
using Azure.Storage.Blobs;
using DnsClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Documentation.Contracts;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Jobs;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Astro;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Search;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Shared.Data;
using StackExchange.Redis;

namespace Qualetro.Modules.Documentation.Infrastructure;

/// <summary>
/// Registers the documentation module's persistence, the portal pipeline (projection, Astro
/// render, blob upload), custom-domain services and the recurring-job schedulers. MediatR
/// handlers are registered by the host's assembly scan; Hangfire jobs are activated from the
/// container by Hangfire.
/// </summary>
public static class DocumentationInfrastructureExtensions
{
    /// <summary>Key of the Blob service client for public assets (shared with Identity's branding uploads).</summary>
    public const string PublicAssetsBlobKey = "public-assets";

    /// <summary>Assembly containing this module's MediatR handlers.</summary>
    public static Assembly HandlersAssembly => typeof(DocumentationInfrastructureExtensions).Assembly;

    /// <summary>
    /// Call once per host. Needs from the host: Hangfire (IBackgroundJobClient,
    /// IRecurringJobManager), data protection, ISender/IPublisher, and the other modules' facades
    /// the handlers inject (IProjectsModule and ProjectsDbContext, IIdentityModule,
    /// IBillingModule, IApiDesignLookup/IApiDesignSpecMetadata). Redis (IConnectionMultiplexer) is
    /// optional.
    /// </summary>
    public static IServiceCollection AddDocumentationInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        services.AddModuleDbContext<DocumentationDbContext>(connectionString!, DocumentationDbContext.SchemaName);

        // Options.
        services.Configure<PortalOptions>(configuration.GetSection(PortalOptions.SectionName));
        services.Configure<AstroRendererOptions>(configuration.GetSection(AstroRendererOptions.SectionName));
        services.Configure<AzureFrontDoorOptions>(configuration.GetSection(AzureFrontDoorOptions.SectionName));
        services.AddSingleton<IValidateOptions<AzureFrontDoorOptions>, AzureFrontDoorOptionsValidator>();
        services.Configure<ApiBaseUrlOptions>(configuration);

        // Cross-module facade and module services.
        services.AddScoped<IDocumentationModule, DocumentationModule>();
        services.AddScoped<IDocReleaseService, DocReleaseService>();
        services.AddScoped<IBrandingReconciler, BrandingReconciler>();
        services.AddScoped<ICustomDomainReconciler, CustomDomainReconciler>();
        services.AddScoped<SearchIndexBuilder>();
        services.AddSingleton<StructuredContentValidator>();

        // Portal pipeline: content projection, navigation, Astro render, search index, theme CSS.
        services.AddScoped<IPortalRenderer, AstroPortalRenderer>();
        services.AddSingleton<IAstroBuildRunner, NodeAstroBuildRunner>();
        services.AddScoped<IPortalContentProjector, PortalContentProjector>();
        services.AddScoped<INavigationBuilder, NavigationBuilder>();
        services.AddSingleton<IApiReferenceRenderer, ApiReferenceRenderer>();
        services.AddScoped<ISnippetResolver, SnippetResolver>();
        services.AddSingleton<IContentHasher, ContentHasher>();
        services.AddSingleton<IThemeCssGenerator, ThemeCssGenerator>();
        services.AddSingleton<ISearchIndexGenerator, SearchIndexGenerator>();
        services.AddScoped<IPortalUrlService, PortalUrlService>();
        services.AddScoped<IPortalSubdomainService, PortalSubdomainService>();
        services.AddSingleton<IPreviewTokenService, PreviewTokenService>();

        // Portal files live in Blob storage (connection string "PublicAssetsStorage", else the
        // local storage emulator).
        services.TryAddKeyedSingleton(PublicAssetsBlobKey, (_, _) => new BlobServiceClient(
            configuration.GetConnectionString("PublicAssetsStorage") ?? "UseDevelopmentStorage=true"));
        services.AddSingleton<IPortalBlobStorageService, PortalBlobStorageService>();

        // Custom domains: DNS checks, and Front Door provisioning when it is enabled.
        services.TryAddSingleton<ILookupClient>(_ => new LookupClient());
        services.AddSingleton<IDnsVerificationService, DnsVerificationService>();
        var frontDoor = configuration.GetSection(AzureFrontDoorOptions.SectionName).Get<AzureFrontDoorOptions>();
        if (frontDoor?.Enabled == true)
        {
            services.AddSingleton<IFrontDoorClient>(sp => new AzureFrontDoorClient(
                sp.GetRequiredService<IOptions<AzureFrontDoorOptions>>(),
                sp.GetService<IConnectionMultiplexer>(),
                sp.GetRequiredService<ILogger<AzureFrontDoorClient>>()));
            services.AddSingleton<IDomainProvisioningService, AzureFrontDoorDomainProvisioningService>();
        }
        else
        {
            services.AddSingleton<IDomainProvisioningService, StubDomainProvisioningService>();
        }

        // Recurring jobs.
        services.AddHostedService<DomainHealthCheckScheduler>();
        services.AddHostedService<CustomDomainReaperScheduler>();
        services.AddHostedService<PortalAnalyticsRetentionScheduler>();

        return services;
    }
}
