using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Identity.Infrastructure.Data;

/// <summary>
/// Holds the identity module's tables (users, organizations, members, teams, API keys, SSO/SCIM,
/// audit log) under the "identity" schema. Tenant and soft-delete filters come from the audited
/// base context.
/// </summary>
public class IdentityDbContext : AuditableDbContext
{
    public const string SchemaName = "identity";

    /// <summary>
    /// The tenant defaults to null so the context can be built from options alone (design time,
    /// tests), where no tenant filter applies.
    /// </summary>
    public IdentityDbContext(
        DbContextOptions<IdentityDbContext> options,
        ITenantContext? tenant = null)
        : base(options, tenant)
    {
    }

    public DbSet<User> Users => Set<User>();
    public DbSet<Organization> Organizations => Set<Organization>();
    public DbSet<OrganizationMember> OrganizationMembers => Set<OrganizationMember>();
    public DbSet<OrganizationInvite> OrganizationInvites => Set<OrganizationInvite>();
    public DbSet<OrganizationDoc> OrganizationDocs => Set<OrganizationDoc>();
    public DbSet<CustomRole> CustomRoles => Set<CustomRole>();
    public DbSet<Team> Teams => Set<Team>();
    public DbSet<TeamMember> TeamMembers => Set<TeamMember>();
    public DbSet<TeamProject> TeamProjects => Set<TeamProject>();
    public DbSet<ApiKey> ApiKeys => Set<ApiKey>();
    public DbSet<ApiKeyScope> ApiKeyScopes => Set<ApiKeyScope>();
    public DbSet<EmailVerificationToken> EmailVerificationTokens => Set<EmailVerificationToken>();
    public DbSet<SecurityAuditLog> SecurityAuditLogs => Set<SecurityAuditLog>();
    public DbSet<SsoConnection> SsoConnections => Set<SsoConnection>();
    public DbSet<SsoMigrationState> SsoMigrationStates => Set<SsoMigrationState>();
    public DbSet<VerifiedDomain> VerifiedDomains => Set<VerifiedDomain>();
    public DbSet<ScimBearerToken> ScimBearerTokens => Set<ScimBearerToken>();
    public DbSet<ScimGroup> ScimGroups => Set<ScimGroup>();
    public DbSet<ScimGroupMember> ScimGroupMembers => Set<ScimGroupMember>();
    public DbSet<ScimGroupRoleMapping> ScimGroupRoleMappings => Set<ScimGroupRoleMapping>();
    public DbSet<UserDashboardPreferences> UserDashboardPreferences => Set<UserDashboardPreferences>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Set before the base call so every table lands in the identity schema unless configured
        // otherwise.
        modelBuilder.HasDefaultSchema(SchemaName);
        base.OnModelCreating(modelBuilder);
        // Picks up the entity configurations of this assembly (VerifiedDomainConfiguration).
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(IdentityDbContext).Assembly);
    }
}
