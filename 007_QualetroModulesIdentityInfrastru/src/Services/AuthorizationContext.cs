/*
 * Answers authorization questions about the current caller, taking identity from the current-user
 * service and membership, custom-role and user data from the identity database. Each lookup runs
 * at most once per instance. A separate flag records that the lookup happened, so a null or false
 * result is also kept and never re-queried. Role lookup first tries the request-level organization
 * cache when it is resolved for the same organization, and queries the database otherwise. Custom
 * permissions need the role and custom role id, so they run the role lookup first if it has not
 * run.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

public class AuthorizationContext : IAuthorizationContext
{
    private readonly ICurrentUserService _currentUser;
    private readonly IdentityDbContext _dbContext;

    /// <summary>
    /// Paired with a "looked up" flag because null is a valid answer here (no membership), and null
    /// alone could not tell a cached miss from a lookup not yet done.
    /// </summary>
    private MemberRole? _cachedRole;
    private bool _roleLookedUp;
    private IReadOnlyList<string>? _cachedCustomPermissions;
    private bool _customPermissionsLookedUp;
    /// <summary>
    /// Has no flag of its own; it is filled only as a side effect of GetCurrentRoleAsync, from
    /// either the request cache or the membership row.
    /// </summary>
    private long? _cachedCustomRoleId;
    private bool _cachedEmailVerified;
    private bool _emailVerifiedLookedUp;
    private IReadOnlyList<ApiKeyScopeInfo>? _cachedApiKeyScopes;
    private bool _apiKeyScopesLookedUp;
    /// <summary>
    /// Optional; when absent, the role always comes from the database query.
    /// </summary>
    private readonly RequestOrganizationCache? _requestOrganizationCache;

    public AuthorizationContext(ICurrentUserService currentUser, IdentityDbContext dbContext, RequestOrganizationCache? requestOrganizationCache = null)
    {
        _currentUser = currentUser;
        _dbContext = dbContext;
        _requestOrganizationCache = requestOrganizationCache;
    }

    public bool IsAuthenticated => _currentUser.IsAuthenticated;
    public long? UserId => _currentUser.UserId;
    public long? OrganizationId => _currentUser.CurrentOrganizationId;
    public Guid? OrganizationPublicId => _currentUser.CurrentOrganizationPublicId;
    public bool IsApiKeyAuthenticated => _currentUser.IsApiKeyAuthenticated;
    public IReadOnlyList<ApiKeyScopeInfo>? ApiKeyScopes
    {
        get
        {
            if (_apiKeyScopesLookedUp)
                return _cachedApiKeyScopes;

            _apiKeyScopesLookedUp = true;
            // Null when the current user carries no API key scopes; otherwise each scope is copied
            // into an ApiKeyScopeInfo with its permission and project id.
            _cachedApiKeyScopes = _currentUser.ApiKeyScopes?
                .Select(s => new ApiKeyScopeInfo(s.Permission, s.ProjectId))
                .ToList();
            return _cachedApiKeyScopes;
        }
    }

    public async Task<MemberRole?> GetCurrentRoleAsync(CancellationToken ct = default)
    {
        if (_roleLookedUp)
            return _cachedRole;

        _roleLookedUp = true;

        var userId = _currentUser.UserId;
        var orgId = _currentUser.CurrentOrganizationId;

        if (userId is null || orgId is null)
        {
            _cachedRole = null;
            return null;
        }

        // The request cache is reused only if resolved for this same organization. For example, a
        // cache resolved for organization 5 while the current organization is 7 falls through to
        // the query.
        if (_requestOrganizationCache is { Resolved: true } requestCache
            && requestCache.OrganizationId == orgId)
        {
            _cachedRole = requestCache.Role;
            _cachedCustomRoleId = requestCache.CustomRoleId;
            return _cachedRole;
        }

        var member = await _dbContext.OrganizationMembers
            .AsNoTracking()
            .Where(m => m.UserId == userId && m.OrganizationId == orgId)
            .Select(m => new { m.Role, m.CustomRoleId })
            .FirstOrDefaultAsync(ct);

        // No membership row leaves both the role and the custom role id null.
        _cachedRole = member?.Role;
        _cachedCustomRoleId = member?.CustomRoleId;
        return _cachedRole;
    }

    public async Task<IReadOnlyList<string>?> GetCustomPermissionsAsync(CancellationToken ct = default)
    {
        if (_customPermissionsLookedUp)
            return _cachedCustomPermissions;

        _customPermissionsLookedUp = true;

        // Ensure role is looked up first
        if (!_roleLookedUp)
            await GetCurrentRoleAsync(ct);

        // Built-in roles, no membership, or a custom role without an id all give null rather than
        // an empty list.
        if (_cachedRole != MemberRole.Custom || _cachedCustomRoleId is null)
        {
            _cachedCustomPermissions = null;
            return null;
        }

        // A missing or soft-deleted custom role yields null permissions.
        var permissions = await _dbContext.CustomRoles
            .AsNoTracking()
            .Where(r => r.Id == _cachedCustomRoleId.Value && !r.IsDeleted)
            .Select(r => r.Permissions)
            .FirstOrDefaultAsync(ct);

        _cachedCustomPermissions = permissions;
        return _cachedCustomPermissions;
    }

    public async Task<bool> IsEmailVerifiedAsync(CancellationToken ct = default)
    {
        if (_emailVerifiedLookedUp)
            return _cachedEmailVerified;

        _emailVerifiedLookedUp = true;

        var userId = _currentUser.UserId;
        if (userId is null)
        {
            _cachedEmailVerified = false;
            return false;
        }

        // The projection gives true only when EmailVerifiedAt is set; a missing user row makes
        // FirstOrDefaultAsync return false.
        _cachedEmailVerified = await _dbContext.Users
            .AsNoTracking()
            .Where(u => u.Id == userId.Value)
            .Select(u => u.EmailVerifiedAt != null)
            .FirstOrDefaultAsync(ct);

        return _cachedEmailVerified;
    }
}
