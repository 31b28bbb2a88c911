using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Domain.MergeEngine;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Jobs;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Caching;
using Qualetro.Shared.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure;

/// <summary>
/// Registers the API design module's persistence, ports, domain engines and background jobs into
/// the host container.
/// </summary>
public static class ApiDesignInfrastructureExtensions
{
    /// <summary>
    /// Assembly containing this module's MediatR handlers.
    /// Used by the Web host to auto-register handlers and FluentValidation validators.
    /// </summary>
    public static Assembly HandlersAssembly => typeof(ApiDesignInfrastructureExtensions).Assembly;

    /// <summary>
    /// Call once per host. Scoped registrations use AddScoped, which appends, so a second call
    /// would leave duplicate descriptors and hosted services would run twice.
    /// </summary>
    public static IServiceCollection AddApiDesignInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // ApiDesignDbContext
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        // The null-forgiving operator hides a missing "DefaultConnection" entry; startup proceeds
        // and the failure surfaces only when the context is first configured or used. The
        // "apidesign" argument keeps this module's tables in their own schema.
        services.AddModuleDbContext<ApiDesignDbContext>(
            connectionString!,
            "apidesign",
            options => options.ConfigureWarnings(w => w.Ignore(
                Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning)));

        // API Design module service (implements IApiDesignModule, IApiDesignLookup, and IApiDesignContracts)
        services.AddScoped<ApiDesignModule>();
        // Each interface resolves to the same scoped ApiDesignModule instance within a scope, so
        // state held by the module is shared across all its ports. Registering the interface
        // directly against the class would create separate instances per interface.
        services.AddScoped<IApiDesignModule>(sp => sp.GetRequiredService<ApiDesignModule>());
        services.AddScoped<IApiDesignLookup>(sp => sp.GetRequiredService<ApiDesignModule>());
        services.AddScoped<IApiDesignSpecMetadata>(sp => sp.GetRequiredService<ApiDesignModule>());
        services.AddScoped<IApiDesignContracts>(sp => sp.GetRequiredService<ApiDesignModule>());

        // Spec Governance port (feature 004-spec-lifecycle-governance)
        services.AddScoped<IApiDesignGovernance>(sp => sp.GetRequiredService<ApiDesignModule>());

        // AI Context port (feature 004-spec-lifecycle-governance)
        services.AddScoped<IApiDesignAiContext>(sp => sp.GetRequiredService<ApiDesignModule>());

        // Authoring port (feature 005-ide-extension-enablement)
        services.AddScoped<IApiDesignAuthoring>(sp => sp.GetRequiredService<ApiDesignModule>());

        // Authorization sub-resource project resolver (for Enterprise tier checks)
        services.AddScoped<ISubResourceProjectResolver, ApiDesignSubResourceProjectResolver>();

        // OpenAPI Version Converter (feature 004-spec-lifecycle-governance)
        services.AddSingleton<IOpenApiVersionConverter, OpenApiVersionConverter>();

        // OpenAPI Service (feature 004-spec-lifecycle-governance)
        services.AddScoped<IOpenApiService, OpenApiService>();

        // OpenAPI Document Builder (feature 004-spec-lifecycle-governance)
        services.AddScoped<IOpenApiDocumentBuilder, OpenApiDocumentBuilder>();

        // Schema Matching Service (feature 004-spec-lifecycle-governance)
        services.AddScoped<ISchemaMatchingService, SchemaMatchingService>();

        // Postman Export Service (feature 004-spec-lifecycle-governance)
        services.AddScoped<IPostmanService, PostmanService>();

        // Insomnia Export Service (feature 004-spec-lifecycle-governance)
        services.AddScoped<IInsomniaExportService, InsomniaExportService>();

        // Spec Change Classification (feature 004-spec-lifecycle-governance)
        services.AddScoped<ISpecChangeClassifier, SpecChangeClassifier>();

        // Governance Score Refresher (feature 004-spec-lifecycle-governance)
        services.AddScoped<IGovernanceScoreRefresher, GovernanceScoreRefresher>();

        // Spec Freeze / Release Candidate (feature 004-spec-lifecycle-governance)
        services.AddScoped<IFreezePermissionGuard, FreezePermissionGuard>();
        // The freeze service is registered alongside its permission guard; both are scoped so they
        // share the request's DbContext.
        services.AddScoped<ISpecFreezeService, SpecFreezeService>();

        // Spec Promotion (feature 004-spec-lifecycle-governance)
        services.AddScoped<ISpecPromotionService, SpecPromotionService>();

        // Artifact Sync Review Queue drain (feature 004 — multi-artifact sync model)
        services.AddScoped<IArtifactSyncReviewQueue, ArtifactSyncReviewQueue>();

        // Schema Draft Notifier (feature 004-spec-lifecycle-governance)
        services.AddScoped<SchemaDraftChangeNotifier>();

        // JSON Schema Inferrer (feature 004-api-request-response-documentation)
        services.AddSingleton<IJsonSchemaInferrer, JsonSchemaInferrer>();

        // Import Format Detector
        services.AddSingleton<IImportFormatDetector, ImportFormatDetector>();

        // Postman Import Service
        services.AddSingleton<IPostmanImportService, PostmanImportService>();

        // Insomnia Import Service
        services.AddSingleton<IInsomniaImportService, InsomniaImportService>();

        // Version Resolver (feature 004-spec-lifecycle-governance)
        services.AddScoped<IVersionResolver, VersionResolver>();

        // Branch Entity Cloning + Diff/Merge Engine (feature 004-spec-lifecycle-governance)
        services.AddScoped<IBranchEntityCloningService, BranchEntityCloningService>();
        // These singletons must not depend on scoped services such as the DbContext, or scope
        // validation will reject them; the scoped executor and rebase service can consume them
        // freely.
        services.AddSingleton<ThreeWayDiffService>();
        services.AddSingleton<MergePolicyEvaluator>();
        services.AddScoped<MergeExecutor>();
        services.AddScoped<BranchRebaseService>();

        // Header Policy Resolver
        services.AddScoped<IHeaderPolicyResolver, HeaderPolicyResolver>();

        // Cross-instance cache invalidation
        services.TryAddSingleton<ICacheInvalidationBus, InProcessCacheInvalidationBus>();
        // TryAddSingleton lets a host that registered another invalidation bus beforehand keep it;
        // the in-process bus applies only when none exists. The subscriber is a hosted service and
        // resolves whichever bus won.
        services.AddHostedService<HeaderPolicyCacheInvalidationSubscriber>();

        // Style Guide Validation Engine (feature 004-spec-validation-documentation)
        services.AddSingleton<StyleGuideRuleRegistry>();
        // Rules are read from the registry once, when the singleton engine is first resolved, so
        // the rule set is fixed for the life of the process.
        services.AddSingleton<StyleGuideEngine>(sp =>
            new StyleGuideEngine(sp.GetRequiredService<StyleGuideRuleRegistry>().GetAllRules()));
        services.AddScoped<SpecStyleGuideValidator>();

        // Breaking Change Analyzer (feature 004-spec-validation-documentation)
        services.AddSingleton<BreakingChangeRuleRegistry>();
        // As with the style guide engine, the analyzer captures its rules once at first
        // resolution; later changes to the registry are not seen.
        services.AddSingleton<BreakingChangeAnalyzer>(sp =>
            new BreakingChangeAnalyzer(sp.GetRequiredService<BreakingChangeRuleRegistry>().GetAllRules()));

        // Structured Changelog Generator (feature 004-spec-validation-documentation)
        services.AddSingleton<StructuredChangelogGenerator>();

        // API Design Governance (feature 005-technical-docs-module — US3, C4)
        services.AddScoped<IGovernanceScoreCalculator, GovernanceScoreCalculator>();
        services.AddScoped<IGovernanceAlertService, GovernanceAlertService>();
        services.AddScoped<IAuditTrailService, AuditTrailService>();

        // Background jobs for governance (stale-draft detection, score refresh, scheduled publish, deprecation)
        services.AddHostedService<StaleDraftDetectionScheduler>();
        // Hosted services are singletons, so any of these schedulers that needs the DbContext or
        // other scoped services has to create its own scope per run.
        services.AddHostedService<GovernanceScoreScheduler>();
        services.AddHostedService<AuditLogCleanupScheduler>();
        services.AddHostedService<ScheduledPublishScheduler>();
        services.AddHostedService<DeprecationPhaseAdvancementScheduler>();
        services.AddHostedService<DeprecationSunsetReminderScheduler>();
        services.AddHostedService<DeprecationUsageAggregationScheduler>();
        // The tracker is scoped, so the usage aggregation scheduler above cannot take it through
        // its constructor and must resolve it from a scope.
        services.AddScoped<IDeprecationUsageTracker, DeprecationUsageTracker>();

        // Schema search index backfill: populates SearchableProperties on existing
        // SchemaDefinition rows once at startup.
        services.AddHostedService<SchemaSearchablePropertiesBackfillService>();
        // Both backfills start with the host, and hosted services start in registration order.
        services.AddHostedService<SchemaStructureMetadataBackfillService>();

        // Returns the same collection to allow chaining.
        return services;
    }
}
