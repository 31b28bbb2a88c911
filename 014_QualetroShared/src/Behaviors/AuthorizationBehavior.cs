/*
 * Enforces authorization for every MediatR request before its handler runs, using the
 * authorization attributes on the request type. Those attributes are scanned once per request type
 * into a static RequestAuthMetadata. Handle then checks that the attribute combination is valid,
 * throwing a definition exception if not. It then checks, in order, authentication, verified
 * email, organization context and membership, role permissions, route/org match, project access
 * (direct or through a sub-resource) and API key scopes. The first failing check throws; otherwise
 * the handler's result is returned unchanged. Project ids resolved on the way are seeded into the
 * optional RequestProjectCache so the handler can reuse them.
 */
using Microsoft.Extensions.Logging;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using MediatR;

namespace Qualetro.Shared.Behaviors;

/// <summary>
/// Each closed TRequest/TResponse pair has its own static Metadata. A request type with no opt-out
/// marker and no Require* attribute is rejected rather than passed through, so every request type
/// must declare one or the other.
/// </summary>
public class AuthorizationBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    // Request metadata is constant per closed generic instantiation
    // (TRequest is fixed), so resolve the attribute scan once.
    private static readonly RequestAuthMetadata Metadata = RequestAuthMetadata.Resolve(typeof(TRequest));
    private readonly IAuthorizationContext _authorizationContext;
    private readonly ITeamProjectAccessChecker _teamProjectAccessChecker;
    private readonly IProjectIdResolver _projectIdResolver;
    /// <summary>
    /// Used only to pick the sub-resource project resolver for [RequireProjectAccessVia] requests
    /// through SubResourceProjectResolution.SelectResolver.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<AuthorizationBehavior<TRequest, TResponse>> _logger;
    /// <summary>
    /// Optional; every use goes through ?., so without it the checks still run and only the seeding
    /// of project ids for the handler is skipped.
    /// </summary>
    private readonly RequestProjectCache? _requestProjectCache;

    /// <summary>
    /// requestProjectCache defaults to null so the behavior can be constructed without a cache.
    /// </summary>
    public AuthorizationBehavior(
        IAuthorizationContext authorizationContext,
        ITeamProjectAccessChecker teamProjectAccessChecker,
        IProjectIdResolver projectIdResolver,
        IServiceProvider serviceProvider,
        ILogger<AuthorizationBehavior<TRequest, TResponse>> logger,
        RequestProjectCache? requestProjectCache = null)
    {
        _authorizationContext = authorizationContext;
        _teamProjectAccessChecker = teamProjectAccessChecker;
        _projectIdResolver = projectIdResolver;
        _serviceProvider = serviceProvider;
        _logger = logger;
        _requestProjectCache = requestProjectCache;
    }

    /// <summary>
    /// The checks run in a fixed order and later steps depend on values set by earlier ones. For
    /// example, orgId and memberRole are non-null once past their checks, which makes the later
    /// OrganizationId!.Value and memberRole.Value uses hold.
    /// </summary>
    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // The short type name is used only in log entries and exception messages.
        var requestType = typeof(TRequest).Name;
        var allowAnonymous = Metadata.AllowAnonymous;
        var systemRequest = Metadata.SystemRequest;
        var permissionAttribute = Metadata.Permission;
        var membershipAttribute = Metadata.Membership;
        var projectAccessAttribute = Metadata.ProjectAccess;
        var projectAccessViaAttribute = Metadata.ProjectAccessVia;
        var orgContextMatchAttribute = Metadata.OrgContextMatch;
        var verifiedEmailAttribute = Metadata.VerifiedEmail;
        var authenticatedUserAttribute = Metadata.AuthenticatedUser;
        var hasRequireAttribute = Metadata.HasRequireAttribute;

        // This check runs before every opt-out branch: a request
        // may use "RequireProjectAccessVia" only as its sole project-scoping mechanism.
        if (projectAccessViaAttribute is not null &&
            (projectAccessAttribute is not null || request is IProjectScoped))
        {
            // Because this runs before the opt-out branch, even an [AllowAnonymousRequest] type
            // with this conflict fails at its first dispatch.
            throw new UnauthorizedRequestDefinitionException(
                $"{requestType} combines [RequireProjectAccessVia] with [RequireProjectAccess]/IProjectScoped. " +
                $"Use exactly one project-scoping mechanism.");
        }

        // Opt-out markers must stand alone; a valid opt-out passes straight through.
        if (allowAnonymous is not null || systemRequest is not null)
        {
            // For example, [AllowAnonymousRequest] plus [RequirePermission] throws, and so does
            // [AllowAnonymousRequest] plus [SystemRequest]. A lone marker passes.
            if (hasRequireAttribute || (allowAnonymous is not null && systemRequest is not null))
            {
                throw new UnauthorizedRequestDefinitionException(
                    $"{requestType} combines an authorization opt-out marker with another authorization attribute. " +
                    $"Use exactly one of [AllowAnonymousRequest], [SystemRequest], or the Require* attributes.");
            }
            // Opt-out requests skip every later check, including the authentication check.
            return await next();
        }

        // Reaching here means neither opt-out marker is present, so at least one Require*
        // attribute must be.
        if (!hasRequireAttribute)
        {
            _logger.LogError(
                "Request {RequestType} declares no authorization attribute — rejecting (fail-closed)",
                requestType);
            throw new UnauthorizedRequestDefinitionException(
                $"{requestType} declares no authorization attribute. Add [RequirePermission], " +
                $"[RequireOrgMembership], [RequireProjectAccess], [RequireVerifiedEmail] or [RequireAuthenticatedUser] " +
                $"— or opt out explicitly via [AllowAnonymousRequest]/[SystemRequest].");
        }

        // Every path below needs an authenticated caller, including the user-level paths that need
        // no organization.
        if (!_authorizationContext.IsAuthenticated)
        {
            _logger.LogWarning("Unauthorized access attempt to {RequestType}", requestType);
            // Unauthenticated callers get UnauthorizedException; authenticated callers who fail a
            // later check get ForbiddenException with a code.
            throw new UnauthorizedException();
        }

        // [RequireVerifiedEmail] gates actions that a verified user may perform
        // without any organization membership.
        if (verifiedEmailAttribute is not null && !await _authorizationContext.IsEmailVerifiedAsync(cancellationToken))
        {
            _logger.LogWarning(
                "Forbidden: User {UserId} attempted {RequestType} without verifying email",
                _authorizationContext.UserId,
                requestType);
            throw new ForbiddenException(
                "You need to verify your email address to perform this action.", "EMAIL_NOT_VERIFIED");
        }

        // Entered only when the request has no org- or project-scoped attribute. If neither early
        // return below fires, control continues to the organization checks.
        if (permissionAttribute is null && membershipAttribute is null &&
            projectAccessAttribute is null && projectAccessViaAttribute is null &&
            orgContextMatchAttribute is null)
        {
            // A scoped key may only act within its scopes. A user-level command carries no
            // permission or project to match against, so any scoped key is refused; user-level
            // queries such as the caller's own organizations stay open.
            if ((authenticatedUserAttribute is not null || verifiedEmailAttribute is not null) &&
                request is not IQuery<TResponse> &&
                _authorizationContext.IsApiKeyAuthenticated &&
                _authorizationContext.ApiKeyScopes is not null)
            {
                // Queries, session callers and API keys with null ApiKeyScopes do not reach this
                // point; only a scoped key running a user-level command does.
                _logger.LogWarning(
                    "API key scope denied: {RequestType} is a user-level operation and the key is scoped",
                    requestType);
                throw new ForbiddenException(
                    "This API key is scoped and cannot perform user-level operations.", "API_KEY_SCOPE_DENIED");
            }

            // [RequireAuthenticatedUser] alone (no org context) is satisfied by any authenticated user.
            if (authenticatedUserAttribute is not null)
            {
                // OrganizationId is never read on this path, so a user with no organization
                // context can still run these requests.
                return await next();
            }

            // [RequireVerifiedEmail] alone (no org context) is satisfied by the verified-email check above.
            if (verifiedEmailAttribute is not null)
            {
                return await next(); // verified-email check above already rejected
            }
        }

        // Resolve org context for authorization checks
        var orgId = _authorizationContext.OrganizationId;
        // Every request that reaches this point needs an org: membership, permission, org-match or
        // project checks all run against OrganizationId.
        if (orgId is null)
        {
            _logger.LogWarning(
                "Access attempt to {RequestType} without organization context by user {UserId}",
                requestType,
                _authorizationContext.UserId);

            throw new ForbiddenException(
                "An organization context is required for this operation.", "NO_ORGANIZATION_CONTEXT");
        }

        // Verify the user is an active member of the org
        var memberRole = await _authorizationContext.GetCurrentRoleAsync(cancellationToken);
        // A null role means the context found no active membership for this user in this org. The
        // non-null role is then used by the permission and project checks below.
        if (memberRole is null)
        {
            _logger.LogWarning(
                "Access attempt to {RequestType} by non-member user {UserId} in org {OrgId}",
                requestType,
                _authorizationContext.UserId,
                _authorizationContext.OrganizationId);

            throw new ForbiddenException("You are not a member of this organization.", "NOT_A_MEMBER");
        }

        // Pure OrgMember: active membership established (above) is sufficient.
        // Must run before permission/org-context/project checks.
        if (membershipAttribute is not null && permissionAttribute is null &&
            projectAccessAttribute is null && projectAccessViaAttribute is null &&
            orgContextMatchAttribute is null)
        {
            // A membership-only request gives a scoped key no permission to match its scopes
            // against, so such keys are refused. Unscoped keys (ApiKeyScopes null) and user
            // sessions pass.
            if (_authorizationContext.IsApiKeyAuthenticated &&
                _authorizationContext.ApiKeyScopes is not null)
            {
                _logger.LogWarning(
                    "API key scope denied: {RequestType} is an organization-level (membership-only) " +
                    "operation and the key is scoped",
                    requestType);
                throw new ForbiddenException(
                    "This API key is scoped and cannot perform organization-level operations.", "API_KEY_SCOPE_DENIED");
            }

            // The permission, org-match, project and API key scope checks below are skipped for
            // pure membership requests.
            return await next();
        }

        // Check permission if [RequirePermission] is present
        if (permissionAttribute is not null)
        {
            // Custom roles are checked against their granted permissions; no grants means
            // every required permission is denied.
            if (memberRole.Value == MemberRole.Custom)
            {
                // Grants are fetched once, then every listed permission must be present. With
                // Permissions {A, B} and grants {A}, the loop passes A and throws on B. Null
                // grants deny the first permission.
                var customPermissions = await _authorizationContext.GetCustomPermissionsAsync(cancellationToken);
                foreach (var required in permissionAttribute.Permissions)
                {
                    if (customPermissions is null || !customPermissions.Contains(required))
                    {
                        _logger.LogWarning(
                            "Forbidden: User {UserId} (custom role) lacks permission '{Permission}' for {RequestType}",
                            _authorizationContext.UserId,
                            required,
                            requestType);
                        throw new ForbiddenException(
                            $"You do not have the required permission: {required}", "INSUFFICIENT_PERMISSIONS");
                    }
                }
            }
            else
            {
                // Built-in roles are checked against the RolePermissions table, and all listed
                // permissions are required here too.
                foreach (var required in permissionAttribute.Permissions)
                {
                    if (!RolePermissions.HasPermission(memberRole.Value, required))
                    {
                        _logger.LogWarning(
                            "Forbidden: User {UserId} (role: {Role}) lacks permission '{Permission}' for {RequestType}",
                            _authorizationContext.UserId,
                            memberRole.Value,
                            required,
                            requestType);
                        throw new ForbiddenException(
                            $"You do not have the required permission: {required}", "INSUFFICIENT_PERMISSIONS");
                    }
                }
            }
        }

        // Check org context match if [RequireOrgContextMatch] is present
        if (orgContextMatchAttribute is not null)
        {
            // A misdeclared request is reported as a definition error, not as a 403 to the caller.
            if (request is not IOrgContextScoped orgScoped)
            {
                throw new UnauthorizedRequestDefinitionException(
                    $"Request type {requestType} has [RequireOrgContextMatch] but does not implement IOrgContextScoped.");
            }

            // A null context public id denies access. Otherwise the org named by the request must
            // equal the caller's context org, so a member of one org cannot name another org in
            // the route.
            if (_authorizationContext.OrganizationPublicId is null ||
                orgScoped.OrganizationPublicId != _authorizationContext.OrganizationPublicId.Value)
            {
                _logger.LogWarning(
                    "Forbidden: route org {RouteOrgPublicId} does not match the caller's context org for {RequestType}",
                    orgScoped.OrganizationPublicId,
                    requestType);
                throw new ForbiddenException(
                    "You do not have permission to access this organization.", "INSUFFICIENT_PERMISSIONS");
            }
        }

        // Resolve the request's project once (existence + access + lock check).
        long? resolvedProjectId = null;
        if (projectAccessAttribute is not null)
        {
            if (request is not IProjectScoped projectScoped)
            {
                throw new UnauthorizedRequestDefinitionException(
                    $"Request type {requestType} has [RequireProjectAccess] but does not implement IProjectScoped.");
            }

      // The lookup is limited to the caller's org, so a project in another org and a missing
      // project both resolve to null and produce the same PROJECT_ACCESS_DENIED as a failed ACL
      // check.
      var resolvedProject = await _projectIdResolver.GetProjectAuthInfoAsync(
                projectScoped.ProjectPublicId, _authorizationContext.OrganizationId!.Value, cancellationToken);
            if (resolvedProject is null)
            {
                _logger.LogWarning(
                    "Forbidden: Project {ProjectPublicId} does not resolve in org {OrgId} for {RequestType}",
                    projectScoped.ProjectPublicId,
                    _authorizationContext.OrganizationId,
                    requestType);
                throw new ForbiddenException(
                    "You do not have the required access level for this project.", "PROJECT_ACCESS_DENIED");
            }

            // Kept for the API key project-scope check below so that check need not resolve the
            // project again.
            resolvedProjectId = resolvedProject.Id;
            // Seed the per-request cache so the request's handler resolves this id without a
            // second per-request DB lookup.
            _requestProjectCache?.Seed(projectScoped.ProjectPublicId, _authorizationContext.OrganizationId!.Value, resolvedProject.Id);

            // Admin/Owner bypass the team project ACL (trusted roles can
            // access any org project). Member/Custom falls through to the standard check.
            bool isTrustedAdmin = memberRole.Value is MemberRole.Owner or MemberRole.Admin;
            // Owner and Admin skip the ACL call entirely. Member and Custom must pass
            // HasProjectAccessByIdAsync at the attribute's MinimumRole.
            if (!isTrustedAdmin && !await _teamProjectAccessChecker.HasProjectAccessByIdAsync(
                    _authorizationContext.UserId!.Value,
                    _authorizationContext.OrganizationId!.Value,
                    resolvedProject.Id,
                    projectAccessAttribute.MinimumRole,
                    cancellationToken))
            {
                _logger.LogWarning(
                    "Forbidden: User {UserId} lacks project access (required: {RequiredRole}) for {RequestType}",
                    _authorizationContext.UserId,
                    projectAccessAttribute.MinimumRole,
                    requestType);
                throw new ForbiddenException(
                    "You do not have the required access level for this project.", "PROJECT_ACCESS_DENIED");
            }

            // Relies on TeamProjectRole ordering: Editor and any role ranked above it count as writes.
            // Lower minimum roles can still read a locked project.
            if (projectAccessAttribute.MinimumRole >= TeamProjectRole.Editor && resolvedProject.IsLocked)
            {
                // Locked projects are read-only; Admin/Owner are blocked here too.
                _logger.LogInformation(
                    "Forbidden: Write to locked project {ProjectPublicId} rejected for {RequestType}",
                    projectScoped.ProjectPublicId,
                    requestType);
                // The lock check comes after the access check, so a caller without access gets
                // PROJECT_ACCESS_DENIED, not PROJECT_LOCKED, and learns nothing about the lock.
                throw new ForbiddenException(
                    "This project is read-only. Upgrade your plan to resume editing.", "PROJECT_LOCKED");
            }
        }

        // Sub-resources resolve their project through the sub-resource resolver (an id that does not
        // resolve in the caller's org → 403), then go through the same existence and access checks
        // [RequireProjectAccess] uses.
        long? resolvedSubResourceProjectId = null;
        if (projectAccessViaAttribute is not null)
        {
            // Reads the sub-resource id from the request property named by IdPropertyName on the
            // attribute.
            var subResourceId = SubResourceProjectResolution.GetSubResourceId(
                request!, typeof(TRequest), projectAccessViaAttribute.IdPropertyName);
            // The resolver is chosen per attribute Resource from the service provider, so each
            // sub-resource kind can map to its project differently.
            var subResourceProjectResolver = SubResourceProjectResolution.SelectResolver(
                _serviceProvider, projectAccessViaAttribute.Resource, typeof(TRequest));
            // The caller's org is passed in, so a sub-resource in another org resolves to null and
            // is denied below.
            resolvedSubResourceProjectId = await subResourceProjectResolver.ResolveProjectIdAsync(
                    projectAccessViaAttribute.Resource, subResourceId, _authorizationContext.OrganizationId!.Value,
                    cancellationToken);
            // Denied with the same code and message as a missing or inaccessible project.
            if (resolvedSubResourceProjectId is null)
            {
                _logger.LogWarning(
                    "Forbidden: {Resource} {SubResourceId} does not resolve to a project in org {OrgId} for {RequestType}",
                    projectAccessViaAttribute.Resource,
                    subResourceId,
                    _authorizationContext.OrganizationId,
                    requestType);
                throw new ForbiddenException(
                    "You do not have the required access level for this project.", "PROJECT_ACCESS_DENIED");
            }

            // A second lookup by internal id supplies the lock flag and the public id that the
            // sub-resource resolver does not return.
            var resolvedProject = await _projectIdResolver.GetProjectAuthInfoByIdAsync(
                    resolvedSubResourceProjectId.Value, _authorizationContext.OrganizationId!.Value, cancellationToken);
            if (resolvedProject is null)
            {
                _logger.LogWarning(
                    "Forbidden: project of {Resource} {SubResourceId} does not resolve in org {OrgId} for {RequestType}",
                    projectAccessViaAttribute.Resource,
                    subResourceId,
                    _authorizationContext.OrganizationId,
                    requestType);
                throw new ForbiddenException(
                    "You do not have the required access level for this project.", "PROJECT_ACCESS_DENIED");
            }

            // The request carries only the sub-resource id, so the cache is keyed by the public id
            // from the lookup above.
            _requestProjectCache?.Seed(resolvedProject.PublicId, _authorizationContext.OrganizationId!.Value, resolvedProject.Id);

            // Same Owner/Admin bypass as the direct project path, checked against the project the
            // sub-resource resolved to.
            bool isTrustedAdmin = memberRole.Value is MemberRole.Owner or MemberRole.Admin;
            if (!isTrustedAdmin && !await _teamProjectAccessChecker.HasProjectAccessByIdAsync(
                    _authorizationContext.UserId!.Value,
                    _authorizationContext.OrganizationId!.Value,
                    resolvedSubResourceProjectId.Value,
                    projectAccessViaAttribute.MinimumRole,
                    cancellationToken))
            {
                _logger.LogWarning(
                    "Forbidden: User {UserId} lacks project access (required: {RequiredRole}) for {RequestType}",
                    _authorizationContext.UserId,
                    projectAccessViaAttribute.MinimumRole,
                    requestType);
                throw new ForbiddenException(
                    "You do not have the required access level for this project.", "PROJECT_ACCESS_DENIED");
            }

            // Same write-lock rule as for [RequireProjectAccess]: MinimumRole at Editor or above
            // is refused on a locked project, whatever the caller's role.
            if (projectAccessViaAttribute.MinimumRole >= TeamProjectRole.Editor && resolvedProject.IsLocked)
            {
                // Locked projects are read-only; Admin/Owner are blocked here too.
                _logger.LogInformation(
                    "Forbidden: Write to locked project {ProjectPublicId} rejected for {RequestType}",
                    resolvedProject.PublicId,
                    requestType);
                throw new ForbiddenException(
                    "This project is read-only. Upgrade your plan to resume editing.", "PROJECT_LOCKED");
            }
        }

        // An API key owns its scopes, not its creator's role: check the required
        // permissions against the scopes the key actually holds.
        if (_authorizationContext.IsApiKeyAuthenticated &&
            _authorizationContext.ApiKeyScopes is not null)
        {
            // This runs after the creator's role checks, so a scoped key must pass both its
            // creator's role and its own scopes.
            if (permissionAttribute is not null)
            {
                foreach (var permission in permissionAttribute.Permissions)
                {
                    // A scope matches on Permission alone, whatever its ProjectId; project binding
                    // is checked separately below.
                    if (!_authorizationContext.ApiKeyScopes.Any(s => s.Permission == permission))
                    {
                        _logger.LogWarning(
                            "API key scope denied: missing scope '{Permission}' for {RequestType}",
                            permission, requestType);
                        throw new ForbiddenException(
                            $"API key does not have the required scope: {permission}", "API_KEY_SCOPE_DENIED");
                    }
                }
            }

            // Project restriction: when the request is project-scoped and the key has project-bound
            // scopes, some scope must be unrestricted or bound to this project.
            var projectScopes = _authorizationContext.ApiKeyScopes.Where(s => s.ProjectId is not null).ToList();
            // Skipped when every scope has a null ProjectId, because such a key is not
            // project-restricted. An IProjectScoped request without [RequireProjectAccess] still
            // enters, with resolvedProjectId null.
            if ((request is IProjectScoped || resolvedSubResourceProjectId is not null) && projectScopes.Count > 0)
            {
                // The id comes from whichever project path ran above; at most one can, because of
                // the check at the top.
                long? projectIdForScope = resolvedProjectId ?? resolvedSubResourceProjectId;
                if (projectIdForScope is null && request is IProjectScoped projectScoped2)
                {
                    // Covers IProjectScoped requests that were not resolved above. A null result
                    // leaves only unrestricted scopes able to match.
                    projectIdForScope = await _projectIdResolver.ResolveProjectIdAsync(
                        projectScoped2.ProjectPublicId, _authorizationContext.OrganizationId!.Value, cancellationToken);
                }

                // With scopes {(P, project 7)}, a request on project 7 passes and one on project 9
                // throws. Adding any scope with a null ProjectId lets both pass.
                if (!_authorizationContext.ApiKeyScopes.Any(s => s.ProjectId is null || s.ProjectId == projectIdForScope))
                {
                    _logger.LogWarning(
                        "API key project scope denied for project {ProjectId} on {RequestType}",
                        projectIdForScope, requestType);
                    throw new ForbiddenException(
                        "API key does not have access to this project.", "API_KEY_PROJECT_SCOPE_DENIED");
                }
            }
        }

        // Reached only after every check that applies to this request has passed; the handler's
        // response is returned unchanged.
        return await next();
    }
}
