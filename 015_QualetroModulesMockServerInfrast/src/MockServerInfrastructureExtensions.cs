using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.MockServer.Contracts;
using Qualetro.Modules.MockServer.Infrastructure.CrossModule;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Handlers;
using Qualetro.Modules.MockServer.Infrastructure.Jobs;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Data;
using Qualetro.Shared.Security;
using StackExchange.Redis;
using System;
using System.Reflection;

namespace Qualetro.Modules.MockServer.Infrastructure;

public static class MockServerInfrastructureExtensions
{
    // Assembly containing all MediatR handlers for this module
    public static Assembly HandlersAssembly => typeof(MockServerInfrastructureExtensions).Assembly;

    public static IServiceCollection AddMockServerInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The null-forgiving operator only silences the compiler; a missing "DefaultConnection"
        // entry passes null on to AddModuleDbContext rather than failing here.
        var connectionString = configuration.GetConnectionString("DefaultConnection")!;

        // Register MockServerDbContext
        services.AddModuleDbContext<MockServerDbContext>(connectionString, "mock", options =>
        {
            // Pending model changes are ignored so a model that differs from the last migration
            // logs nothing instead of raising this warning.
            options.ConfigureWarnings(w =>
                w.Ignore(RelationalEventId.PendingModelChangesWarning));
        });

        // Scoped sub-resource → parent-Project resolver.
        services.AddScoped<ISubResourceProjectResolver, MockServerSubResourceProjectResolver>();

        // Register services
        services.AddSingleton<IVersionExtractionService, VersionExtractionService>();
        services.AddSingleton<IFakerService, FakerService>();
        services.AddSingleton<IResponseProcessor, ResponseProcessor>();
        services.AddSingleton<IErrorSimulator, ErrorSimulator>();
        services.AddSingleton<IRateLimiter, RateLimiter>();
        // StackExchange.Redis backs the stateful-mock state store across App Service
        // instances; the in-memory StateManager remains the fallback when no Redis
        // endpoint is wired up (local dev) so the runtime path never crashes.
        services.AddSingleton<IStateManager>(sp =>
        {
            // GetService rather than GetRequiredService, so an unregistered multiplexer selects
            // the in-memory store instead of failing resolution.
            var mux = sp.GetService<IConnectionMultiplexer>();
            if (mux is not null)
                return new RedisStateManager(mux, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RedisStateManager>>());
            // Without Redis the per-instance in-memory StateManager diverges across
            // App Service instances under load, so surface the risk to the operator.
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<StateManager>>();
            logger.LogWarning(
                "[MockServer] Redis unavailable — Mock state falls back to per-instance in-memory storage. " +
                "Stateful mocks will diverge across App Service instances.");
            // The factory runs once per container because the registration is a singleton, so the
            // warning is logged once and all requests share this one store.
            return new StateManager();
        });
        // The mock gateway's request path (rule matcher, conditional evaluator, usage tracker,
        // request-log buffer and their flushers, usage guard, org rate limiter) is not in this
        // part, so only the schedulers that work on stored data are registered.
        services.AddHostedService<MockUsageAggregationScheduler>();
        services.AddHostedService<MockRequestLogRetentionScheduler>();

        // Scoped, so each run must resolve the job from its own scope rather than from the root
        // provider.
        services.AddScoped<SpecPublishedMockRuleSyncJob>();
        services.AddScoped<SpecPromotedMockRuleSyncJob>();
        services.AddScoped<MockUsageAggregationJob>();
        services.AddScoped<MockRequestLogRetentionJob>();

        services.AddSingleton<ISmartMockEngine, SmartMockEngine>();

        services.AddScoped<ISmartMockRuleSeeder, SmartMockRuleSeeder>();
        services.AddScoped<ISmartMockRuleProvider, SmartMockRuleProvider>();
        // Built by hand to pass exactly these two dependencies; the faker and engine instances are
        // the same singletons other consumers receive.
        services.AddSingleton<ISchemaExampleGenerator>(sp => new SchemaExampleGenerator(
            sp.GetRequiredService<IFakerService>(),
            sp.GetRequiredService<ISmartMockEngine>()));

        // Cache LiveDraft composition results.
        services.AddMemoryCache();
        services.AddSingleton<ILiveDraftProjectionCache, LiveDraftProjectionCache>();

        services.AddScoped<ILiveDraftMockProjector, LiveDraftMockProjector>();

        // Scoped config cache shared across one request.
        services.AddScoped<IMockServerConfigCache, MockServerConfigCache>();

        // Shared mock response-body generator.
        services.AddScoped<IMockResponseBodyGenerator, MockResponseBodyGenerator>();

        // Registered by concrete type, so consumers must depend on MockRuleDriftEvaluator itself.
        services.AddScoped<MockRuleDriftEvaluator>();

        // Named HttpClient for outbound proxy calls, guarded against SSRF.
        services.AddHttpClient("MockServerProxy", client =>
        {
            // A proxied upstream that takes longer than 30 seconds ends the call with a timeout
            // instead of holding the request open.
            client.Timeout = TimeSpan.FromSeconds(30);
        }).AddSsrfProtection();

        // Cross-module service for Billing (IMockServerModule)
        services.AddScoped<IMockServerModule, MockServerModule>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
