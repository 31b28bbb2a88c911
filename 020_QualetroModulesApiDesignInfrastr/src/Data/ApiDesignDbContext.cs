/*
 * Entity Framework Core context for the API design module. It derives from AuditableDbContext and
 * passes an optional tenant context through to that base. Every entity set is exposed as a DbSet
 * property. OnModelCreating sets the default schema to "apidesign", runs the base configuration,
 * and then applies every entity configuration found in this assembly. The same context type is
 * built at design time by ApiDesignDbContextFactory and is queried by LatestSpecVersionQueries.
 */
using System.Reflection;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using SpecPromotionEntity = Qualetro.Modules.ApiDesign.Domain.Entities.SpecPromotion;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data;

public class ApiDesignDbContext : AuditableDbContext
{
    /// <summary>
    /// ApiDesignDbContextFactory writes "apidesign" as a literal for the migrations history table,
    /// so that literal must stay equal to this value.
    /// </summary>
    public const string SchemaName = "apidesign";

    /// <summary>
    /// The tenant defaults to null so the context can be built with options alone, which is how
    /// ApiDesignDbContextFactory builds it at design time.
    /// </summary>
    public ApiDesignDbContext(DbContextOptions<ApiDesignDbContext> options, ITenantContext? tenant = null)
        : base(options, tenant) { }
    /// <summary>
    /// Each property is expression-bodied and calls Set&lt;T&gt;() on every access, so no DbSet is
    /// stored in a field.
    /// </summary>
    public DbSet<ApiSpecification> ApiSpecifications => Set<ApiSpecification>();
    public DbSet<Endpoint> Endpoints => Set<Endpoint>();
    public DbSet<EndpointParameter> EndpointParameters => Set<EndpointParameter>();
    public DbSet<EndpointRequestBody> EndpointRequestBodies => Set<EndpointRequestBody>();
    public DbSet<EndpointResponse> EndpointResponses => Set<EndpointResponse>();
    public DbSet<Schema> Schemas => Set<Schema>();
    public DbSet<SpecVersion> SpecVersions => Set<SpecVersion>();
    public DbSet<SpecVersionPublishEvent> SpecVersionPublishEvents => Set<SpecVersionPublishEvent>();
    public DbSet<ScheduledPublish> ScheduledPublishes => Set<ScheduledPublish>();
    public DbSet<EnvironmentSpecPin> EnvironmentSpecPins => Set<EnvironmentSpecPin>();
    /// <summary>
    /// This refers to Domain.Entities.SpecPromotion through the SpecPromotionEntity alias declared
    /// in the using directives.
    /// </summary>
    public DbSet<SpecPromotionEntity> SpecPromotions => Set<SpecPromotionEntity>();
    public DbSet<ArtifactSyncReview> ArtifactSyncReviews => Set<ArtifactSyncReview>();
    public DbSet<EndpointTag> EndpointTags => Set<EndpointTag>();
    public DbSet<Folder> Folders => Set<Folder>();
    public DbSet<ResponseComponent> ResponseComponents => Set<ResponseComponent>();
    public DbSet<ParameterComponent> ParameterComponents => Set<ParameterComponent>();
    public DbSet<SecuritySchemeComponent> SecuritySchemeComponents => Set<SecuritySchemeComponent>();
    public DbSet<RequestBodyComponent> RequestBodyComponents => Set<RequestBodyComponent>();
    public DbSet<EndpointSecurityScheme> EndpointSecuritySchemes => Set<EndpointSecurityScheme>();
    public DbSet<OrgStyleGuideConfig> OrgStyleGuideConfigs => Set<OrgStyleGuideConfig>();
    public DbSet<OrgStyleGuideRuleOverride> OrgStyleGuideRuleOverrides => Set<OrgStyleGuideRuleOverride>();
    public DbSet<ProjectStyleGuideConfig> ProjectStyleGuideConfigs => Set<ProjectStyleGuideConfig>();
    public DbSet<ProjectStyleGuideRuleOverride> ProjectStyleGuideRuleOverrides => Set<ProjectStyleGuideRuleOverride>();
    public DbSet<OrgCustomStyleGuideRule> OrgCustomStyleGuideRules => Set<OrgCustomStyleGuideRule>();
    public DbSet<HeaderComponent> HeaderComponents => Set<HeaderComponent>();
    public DbSet<ResponseHeader> ResponseHeaders => Set<ResponseHeader>();
    public DbSet<HeaderPolicy> HeaderPolicies => Set<HeaderPolicy>();
    public DbSet<HeaderPolicyScope> HeaderPolicyScopes => Set<HeaderPolicyScope>();
    public DbSet<HeaderPolicyHeader> HeaderPolicyHeaders => Set<HeaderPolicyHeader>();
    public DbSet<ResponseHeaderExclusion> ResponseHeaderExclusions => Set<ResponseHeaderExclusion>();
    public DbSet<ComponentLibrary> ComponentLibraries => Set<ComponentLibrary>();
    public DbSet<SharedSchema> SharedSchemas => Set<SharedSchema>();
    public DbSet<SharedResponse> SharedResponses => Set<SharedResponse>();
    public DbSet<SharedComponentUsage> SharedComponentUsages => Set<SharedComponentUsage>();
    public DbSet<SpecBranch> SpecBranches => Set<SpecBranch>();
    public DbSet<SpecBranchSnapshot> SpecBranchSnapshots => Set<SpecBranchSnapshot>();
    public DbSet<MergeResolution> MergeResolutions => Set<MergeResolution>();
    public DbSet<MergeRequest> MergeRequests => Set<MergeRequest>();
    public DbSet<MergeRequestReviewer> MergeRequestReviewers => Set<MergeRequestReviewer>();
    public DbSet<MergeRequestComment> MergeRequestComments => Set<MergeRequestComment>();
    public DbSet<MergePolicy> MergePolicies => Set<MergePolicy>();
    public DbSet<GovernanceSnapshot> GovernanceSnapshots => Set<GovernanceSnapshot>();
    public DbSet<OrgGovernanceConfig> OrgGovernanceConfigs => Set<OrgGovernanceConfig>();
    public DbSet<GovernanceAlert> GovernanceAlerts => Set<GovernanceAlert>();
    public DbSet<ApiDesignAuditEntry> ApiDesignAuditEntries => Set<ApiDesignAuditEntry>();
    public DbSet<DeprecationPlan> DeprecationPlans => Set<DeprecationPlan>();
    public DbSet<OrgDeprecationPolicy> OrgDeprecationPolicies => Set<OrgDeprecationPolicy>();
    public DbSet<DeprecationNotification> DeprecationNotifications => Set<DeprecationNotification>();
    public DbSet<DeprecationUsageEntry> DeprecationUsageEntries => Set<DeprecationUsageEntry>();
    public DbSet<DeprecationUsageLog> DeprecationUsageLogs => Set<DeprecationUsageLog>();
    public DbSet<SpecificationTranslation> SpecificationTranslations => Set<SpecificationTranslation>();

    /// <summary>
    /// The order of the three calls matters, because later model-builder calls override earlier
    /// settings for the same element.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The schema is set first, so any table that neither the base nor an assembly
        // configuration maps to an explicit schema is created in "apidesign".
        modelBuilder.HasDefaultSchema(SchemaName);
        base.OnModelCreating(modelBuilder);
        // This scans the assembly that contains this context for IEntityTypeConfiguration
        // implementations. Because it runs after the base call, these configurations take
        // precedence over base settings for the same element.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ApiDesignDbContext).Assembly);
    }
}
