/*
 * Registers the identity module's infrastructure with the dependency-injection container: its
 * database context, the request-scoped user and organization caches, tenant context, authorization
 * and audit services, domain verification, SSO options, the Auth0 management client and SCIM
 * provisioning. AddIdentityInfrastructure only records registrations and does not build or resolve
 * anything. Most services are scoped to a request, and a few are singletons shared for the app's
 * lifetime.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Configuration;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;
using Qualetro.Modules.Identity.Infrastructure.Services;
using Qualetro.Modules.Identity.Infrastructure.Services.Scim;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Configuration;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Identity.Infrastructure;

public static class IdentityInfrastructureExtensions
{
    /// <summary>
    /// Returns the assembly that contains this class, so callers can scan it for the handlers
    /// defined here.
    /// </summary>
    public static Assembly HandlersAssembly => typeof(IdentityInfrastructureExtensions).Assembly;

    public static IServiceCollection AddIdentityInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Database
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        services.AddModuleDbContext<IdentityDbContext>(connectionString, "identity");

        // HTTP Context
        // Request-scoped caches used by CurrentUserService.
        services.AddHttpContextAccessor();
        // Each request scope gets its own instance, so cached values last only for that request.
        services.AddScoped<RequestUserCache>();
        services.AddScoped<RequestOrganizationCache>();
        services.AddScoped<ICurrentUserService, CurrentUserService>();

        // Tenant context
        services.AddScoped<ITenantContext, LazyTenantContext>();

        // Services
        services.AddScoped<IIdentityModule, IdentityModule>();
        services.AddScoped<ISecurityAuditService, SecurityAuditService>();
        services.AddScoped<IAuthorizationContext, AuthorizationContext>();
        services.AddScoped<ITeamProjectAccessChecker, TeamProjectAccessChecker>();
        services.AddScoped<OrganizationSlugValidator>();
        services.AddScoped<ISlugSuggestionService, SlugSuggestionService>();
        services.AddScoped<IOrganizationSlugLookupCache, OrganizationSlugLookupCache>();

        // Domain verification + SAML attribute mapping
        services.AddSingleton<IFileStorageService, AzureBlobStorageService>();
        services.AddSingleton<IDnsVerificationService, DnsVerificationService>();
        services.AddSingleton<ISamlAttributeMapper, SamlAttributeMapper>();

        // Uses TryAdd internally, so a second call elsewhere adds no second IMemoryCache.
        services.AddMemoryCache();

        // Auth0 Management API
        services.AddOptions<Auth0ManagementOptions>()
            .BindConfiguration("Auth0");
        // BindConfiguration above binds the Auth0 section only when the options are first
        // resolved. This registers a typed client, so the factory supplies the HttpClient and the
        // service is transient.
        services.AddHttpClient<IAuth0ManagementService, Auth0ManagementService>();

        // SSO rollout gates read by CreateSsoConnectionCommandHandler; a missing section leaves
        // the defaults.
        services.AddOptions<SsoFeatureFlagOptions>()
            .BindConfiguration(SsoFeatureFlagOptions.SectionName);

        // SCIM 2.0 provisioning
        services.AddSingleton<IScimTokenGenerator, ScimTokenGenerator>();
        services.AddSingleton<IScimFilterParser, ScimFilterParser>();
        // Unlike the parser and generator above, this is scoped and may therefore depend on
        // per-request services.
        services.AddScoped<IScimPatchApplier, ScimPatchApplier>();
        services.AddScoped<IMemberDeprovisioningService, MemberDeprovisioningService>();
        services.AddScoped<IScimBaseUrlProvider, HttpContextScimBaseUrlProvider>();

        // Group -> role mapping resolver
        services.AddScoped<IGroupRoleMappingResolver, GroupRoleMappingResolver>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
