/*
 * Holds the string names of security audit event types as constants, grouped by area:
 * authentication, API keys, users, data, organizations, domains, SSO connections and logins,
 * migration prompts, SCIM tokens, users and groups, and group-to-role mappings. Each value is a
 * lowercase dotted string with a prefix and an action, such as "scim.token_rotated". Because they
 * are const, the values are compiled into every assembly that references them, so an edited value
 * reaches those assemblies only after they are rebuilt.
 */
namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// Constants for security event types.
/// Matches dotted-string convention: "auth.login", "user.role_changed", etc.
/// </summary>
public static class SecurityEventTypes
{
    // Authentication events
    public const string AuthLogin = "auth.login";
    public const string AuthLogout = "auth.logout";
    public const string AuthTokenRefresh = "auth.token_refresh";

    // API key events
    public const string ApiKeyCreated = "apikey.created";
    public const string ApiKeyRevoked = "apikey.revoked";
    public const string ApiKeyUsed = "apikey.used";

    // User/role events
    public const string UserRoleChanged = "user.role_changed";
    public const string UserInvited = "user.invited";
    public const string UserRemoved = "user.removed";
    public const string UserOnboarded = "user.onboarded";
    public const string UserLeft = "user.left";

    // Data events
    public const string DataExport = "data.export";
    public const string DataImport = "data.import";

    // Organization events
    public const string OrgCreated = "org.created";
    public const string OrgUpdated = "org.updated";
    public const string OrgDeleted = "org.deleted";

    // ===== Enterprise SSO / provisioning audit events =====
    // Per-domain
    public const string DomainAdded = "domain.added";
    public const string DomainVerified = "domain.verified";
    public const string DomainVerificationFailed = "domain.verification_failed";
    public const string DomainRemoved = "domain.removed";
    /// <summary>
    /// Turning SSO-required on and off is logged as two separate event types rather than one type
    /// with a flag.
    /// </summary>
    public const string DomainSsoRequiredEnabled = "domain.sso_required_enabled";
    public const string DomainSsoRequiredDisabled = "domain.sso_required_disabled";

    // SSO connection lifecycle
    public const string SsoConnectionCreated = "sso.connection_created";
    /// <summary>
    /// A failed create gets its own type instead of SsoConnectionCreated with a failure action.
    /// </summary>
    public const string SsoConnectionCreateFailed = "sso.connection_create_failed";
    public const string SsoConnectionUpdated = "sso.connection_updated";
    public const string SsoConnectionActivated = "sso.connection_activated";
    public const string SsoConnectionDisabled = "sso.connection_disabled";
    public const string SsoConnectionDeleted = "sso.connection_deleted";
    public const string SsoConnectionTestStarted = "sso.connection_test_started";

    // SSO login flows
    public const string SsoLoginSuccess = "sso.login_success";
    /// <summary>
    /// Although named Sso, its value starts with "user.", so a filter on "sso." catches
    /// SsoJitDenied but misses this one.
    /// </summary>
    public const string SsoJitProvisioned = "user.jit_provisioned";
    public const string SsoJitDenied = "sso.jit_denied";
    public const string SsoEnforcementBlocked = "sso.enforcement_blocked";
    public const string SsoEnforcementFailOpen = "sso.enforcement_fail_open";

    // Migration prompts
    public const string SsoMigrationStarted = "sso.migration_started";
    public const string SsoMigrationCompleted = "sso.migration_completed";
    public const string SsoMigrationExpired = "sso.migration_expired";

    // SCIM — per token
    public const string ScimTokenCreated = "scim.token_created";
    public const string ScimTokenRotated = "scim.token_rotated";
    public const string ScimTokenRevoked = "scim.token_revoked";
    public const string ScimAuthFailed = "scim.auth_failed";

    // SCIM — user operations
    public const string ScimUserProvisioned = "scim.user_provisioned";
    public const string ScimUserUpdated = "scim.user_updated";
    public const string ScimUserDeprovisioned = "scim.user_deprovisioned";
    public const string ScimUserReactivated = "scim.user_reactivated";

    // SCIM — group operations
    public const string ScimGroupCreated = "scim.group_created";
    public const string ScimGroupUpdated = "scim.group_updated";
    public const string ScimGroupDeleted = "scim.group_deleted";
    public const string ScimGroupMemberAdded = "scim.group_member_added";
    public const string ScimGroupMemberRemoved = "scim.group_member_removed";

    // Group → role mapping
    public const string GroupRoleMappingCreated = "sso.group_mapping_created";
    public const string GroupRoleMappingUpdated = "sso.group_mapping_updated";
    public const string GroupRoleMappingDeleted = "sso.group_mapping_deleted";
    public const string UserRoleChangedViaSso = "user.role_changed_via_sso";
    public const string UserRoleChangedViaScim = "user.role_changed_via_scim";
}
