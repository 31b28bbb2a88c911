/*
 * Resolves who is calling and which organization they act for, from the claims on the current HTTP
 * request plus lazy lookups in the identity database. User and organization data are each loaded
 * at most once per instance, guarded by a loaded flag. Each load first tries a per-request cache
 * filled earlier in the pipeline, and only then queries. Organization resolution may call into
 * user resolution, since membership lookup needs the user id. The GetRequired methods turn an
 * unresolved user or organization into exceptions.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

/// <summary>
/// One object serves both the user and tenant interfaces, so both read the same lazily loaded
/// fields.
/// </summary>
public class CurrentUserService : ICurrentUserService, ITenantContext
{
    /// <summary>
    /// Only checked for presence in LoadOrganization, where it is logged at debug level and
    /// otherwise ignored.
    /// </summary>
    public const string OrganizationIdHeader = "X-Organization-Id";
    public const string SignalRConnectionIdHeader = "X-SignalR-Connection-Id";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IdentityDbContext _dbContext;
    private readonly ILogger<CurrentUserService> _logger;
    /// <summary>
    /// Both caches are optional; a null cache fails the property pattern checks below and falls
    /// through to the database path exactly like an unfilled one.
    /// </summary>
    private readonly RequestUserCache? _requestUserCache;
    private readonly RequestOrganizationCache? _requestOrganizationCache;

    /// <summary>
    /// Filled together by LoadUserFromDatabase; all stay null when no row is found.
    /// </summary>
    private long? _cachedUserId;
    private Guid? _cachedUserPublicId;
    private string? _cachedUserName;
    private string? _cachedUserEmail;
    /// <summary>
    /// Set before the lookup runs, so a lookup that finds nothing is not repeated on later reads.
    /// </summary>
    private bool _userLoaded;

    private long? _cachedOrganizationId;
    private Guid? _cachedOrganizationPublicId;
    /// <summary>
    /// Same once-only rule as _userLoaded: a failed organization resolution stays null for the life
    /// of this instance.
    /// </summary>
    private bool _organizationLoaded;

    // Populated from the `api_key_scopes` claim on demand (once). Null for
    // non-API-key callers and for keys without a scopes claim.
    private IReadOnlyList<ApiKeyScopeDto>? _cachedApiKeyScopes;
    private bool _apiKeyScopesLoaded;

    public CurrentUserService(
        IHttpContextAccessor httpContextAccessor,
        IdentityDbContext dbContext,
        ILogger<CurrentUserService> logger,
        RequestUserCache? requestUserCache = null,
        RequestOrganizationCache? requestOrganizationCache = null)
    {
        _httpContextAccessor = httpContextAccessor;
        _dbContext = dbContext;
        _logger = logger;
        _requestUserCache = requestUserCache;
        _requestOrganizationCache = requestOrganizationCache;
    }

    /// <summary>
    /// The caller's auth0 subject. Returns null for API-key auth: API keys are not
    /// Auth0 identities, so their placeholder subject ("apikey|{Guid}") is filtered out
    /// rather than leaked through this property.
    /// </summary>
    public string? Auth0Id
    {
        get
        {
            // Checks the long-form name-identifier claim type first and the raw "sub" claim
            // second, so the subject is found whether or not inbound claim mapping renamed it.
            var sub = _httpContextAccessor.HttpContext?.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value
                ?? _httpContextAccessor.HttpContext?.User.FindFirst("sub")?.Value;
            // The prefix test is ordinal and case-sensitive, so only an exact "apikey|" prefix is
            // hidden.
            return sub?.StartsWith("apikey|", StringComparison.Ordinal) == true ? null : sub;
        }
    }

    /// <summary>
    /// Only the exact string "true" counts; "True" or a missing claim gives false.
    /// </summary>
    public bool IsApiKeyAuthenticated =>
        _httpContextAccessor.HttpContext?.User.FindFirst("api_key_auth")?.Value == "true";

    public string? ApiKeyName => IsApiKeyAuthenticated
        ? _httpContextAccessor.HttpContext?.User.FindFirst("api_key_name")?.Value
        : null;

    /// <summary>
    /// StartsWithSegments matches "/mcp" and "/mcp/tools" but not "/mcpx".
    /// </summary>
    public bool IsMcpRequest =>
        _httpContextAccessor.HttpContext?.Request.Path.StartsWithSegments("/mcp") == true;

    // The JWT email claims come first; the User row is the fallback for access
    // tokens that carry no email claim.
    public string? Email =>
        _httpContextAccessor.HttpContext?.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
        ?? _httpContextAccessor.HttpContext?.User.FindFirst("email")?.Value
        ?? _httpContextAccessor.HttpContext?.User.FindFirst("https://api.qualetro.dev/email")?.Value
        ?? UserRowEmail;

    /// <summary>
    /// Unlike Email, the User row wins here and claims are the fallback, so every read of Name can
    /// trigger the user lookup.
    /// </summary>
    public string? Name =>
        UserRowName
        ?? _httpContextAccessor.HttpContext?.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value
        ?? _httpContextAccessor.HttpContext?.User.FindFirst("name")?.Value
        ?? _httpContextAccessor.HttpContext?.User.FindFirst("https://api.qualetro.dev/name")?.Value;

    private string? UserRowName
    {
        get
        {
            LoadUserFromDatabase();
            return _cachedUserName;
        }
    }

    private string? UserRowEmail
    {
        get
        {
            LoadUserFromDatabase();
            return _cachedUserEmail;
        }
    }

    public bool IsAuthenticated =>
        _httpContextAccessor.HttpContext?.User.Identity?.IsAuthenticated == true;

    public string? SignalRConnectionId
    {
        get
        {
            // A missing header yields empty StringValues, whose ToString is empty, and that maps
            // to null; repeated headers come back comma-joined.
            var headerValue = _httpContextAccessor.HttpContext?.Request.Headers[SignalRConnectionIdHeader].ToString();
            return !string.IsNullOrWhiteSpace(headerValue) ? headerValue : null;
        }
    }

    public long? UserId
    {
        get
        {
            LoadUserFromDatabase();
            return _cachedUserId;
        }
    }

    public Guid? UserPublicId
    {
        get
        {
            LoadUserFromDatabase();
            return _cachedUserPublicId;
        }
    }

    public long? CurrentOrganizationId
    {
        get
        {
            LoadOrganization();
            return _cachedOrganizationId;
        }
    }

    public Guid? CurrentOrganizationPublicId
    {
        get
        {
            LoadOrganization();
            return _cachedOrganizationPublicId;
        }
    }

    public long GetRequiredUserId()
    {
        // Reading UserId runs the lazy user load if it has not happened yet.
        if (UserId is { } userId)
        {
            return userId;
        }

        // Include the auth0-id hash prefix and the isAuthenticated/isApiKey
        // flags for diagnosis. Never logs the raw auth0Id.
        var isAuthenticated = IsAuthenticated;
        // Auth0Id is null for API-key callers, so this flag is false for them even when a subject
        // claim exists.
        var hasAuth0Id = !string.IsNullOrEmpty(Auth0Id);
        var isApiKeyAuth = IsApiKeyAuthenticated;
        _logger.LogWarning(
            "GetRequiredUserId failed: no User row resolved. IsAuthenticated={IsAuthenticated}, Auth0IdPresent={Auth0IdPresent}, IsApiKeyAuth={IsApiKey}, Auth0IdHashPrefix={Hash}",
            isAuthenticated,
            hasAuth0Id,
            isApiKeyAuth,
            HashPrefix(Auth0Id));

        throw new UnauthorizedException(
            $"No User row resolved for the current request " +
            $"(isAuthenticated={isAuthenticated}, auth0IdPresent={hasAuth0Id}, isApiKeyAuth={isApiKeyAuth}). " +
            "UserAutoRegistrationMiddleware was expected to provision a User before this point.",
            "USER_NOT_PROVISIONED");
    }

    /// <summary>
    /// Logs carry only the first eight characters of the SHA-256 hex string, enough to correlate
    /// entries without exposing the subject.
    /// </summary>
    private static string HashPrefix(string? value) =>
        string.IsNullOrEmpty(value) ? "(none)" : Hashing.Sha256HexLower(value)[..8];

    public long GetRequiredOrganizationId()
    {
        // Null when there is no organization_id claim and no membership, including when the user
        // itself could not be resolved.
        if (CurrentOrganizationId is { } orgId)
        {
            return orgId;
        }

        // Unlike GetRequiredUserId this throws InvalidOperationException, not
        // UnauthorizedException, and logs nothing.
        throw new InvalidOperationException("No organization context. User has no organization membership.");
    }

    public IReadOnlyList<ApiKeyScopeDto>? ApiKeyScopes
    {
        get
        {
            if (_apiKeyScopesLoaded) return _cachedApiKeyScopes;
            // Flagged before any checks, so null results for non-API-key callers or missing claims
            // are also remembered.
            _apiKeyScopesLoaded = true;

            if (!IsApiKeyAuthenticated) return null;

            var json = _httpContextAccessor.HttpContext?.User.FindFirst("api_key_scopes")?.Value;
            if (string.IsNullOrEmpty(json)) return null;

            // Deserialization uses default options, so property names must match ApiKeyScopeDto
            // case-sensitively; a JSON literal null yields null.
            _cachedApiKeyScopes = JsonSerializer.Deserialize<List<ApiKeyScopeDto>>(json);
            return _cachedApiKeyScopes;
        }
    }

    private void LoadUserFromDatabase()
    {
        if (_userLoaded) return;
        _userLoaded = true;

        // Reuse the row UserAutoRegistrationMiddleware already resolved for this
        // request — the common path is the middleware having set the cache, so this
        // short-circuits with zero queries.
        if (_requestUserCache is { HasUser: true })
        {
            _cachedUserId = _requestUserCache.UserId;
            _cachedUserPublicId = _requestUserCache.UserPublicId;
            _cachedUserName = _requestUserCache.UserName;
            _cachedUserEmail = _requestUserCache.UserEmail;
            return;
        }

        // API-key callers carry a placeholder subject that Auth0Id hides, so they resolve through
        // the numeric user_id claim; a missing or non-numeric claim leaves every field null
        // without a warning.
        if (IsApiKeyAuthenticated)
        {
            var userIdClaim = _httpContextAccessor.HttpContext?.User.FindFirst("user_id")?.Value;
            if (!string.IsNullOrEmpty(userIdClaim) && long.TryParse(userIdClaim, out var userId))
            {
                // The no-tracking query reads only the four needed columns, so no User entity is
                // attached to the shared DbContext.
                var user = _dbContext.Users
                    .AsNoTracking()
                    .Where(u => u.Id == userId)
                    .Select(u => new { u.Id, u.PublicId, u.Name, u.Email })
                    .FirstOrDefault();
                if (user is not null)
                {
                    _cachedUserId = user.Id;
                    _cachedUserPublicId = user.PublicId;
                    _cachedUserName = user.Name;
                    _cachedUserEmail = user.Email;
                }
            }
        }
        else
        {
            var auth0Id = Auth0Id;
            // Unauthenticated requests end here quietly; the warning below is only for a subject
            // with no matching row.
            if (string.IsNullOrEmpty(auth0Id)) return;

            var user = _dbContext.Users
                .AsNoTracking()
                .Where(u => u.Auth0Id == auth0Id)
                .Select(u => new { u.Id, u.PublicId, u.Name, u.Email })
                .FirstOrDefault();
            if (user is not null)
            {
                _cachedUserId = user.Id;
                _cachedUserPublicId = user.PublicId;
                _cachedUserName = user.Name;
                _cachedUserEmail = user.Email;
            }
            else
            {
                _logger.LogWarning(
                    "No User row found for authenticated request. Auth0IdHashPrefix={Hash} IsApiKeyAuth={IsApiKey}",
                    HashPrefix(auth0Id),
                    IsApiKeyAuthenticated);
            }
        }
    }

    private void LoadOrganization()
    {
        if (_organizationLoaded) return;
        _organizationLoaded = true;

        // Reuse the org UserAutoRegistrationMiddleware already resolved for this
        // request. Otherwise resolve via the "organization_id" JWT claim or the
        // user's org membership.
        if (_requestOrganizationCache is { Resolved: true })
        {
            _cachedOrganizationId = _requestOrganizationCache.OrganizationId;
            _cachedOrganizationPublicId = _requestOrganizationCache.OrganizationPublicId;
            return;
        }

        // Without a request, such as in background work, the organization stays null.
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext is null)
        {
            return;
        }

        // The claim id is taken as-is without checking membership; the public id is looked up
        // separately, so claim "42" with no organization 42 gives id 42 and a null public id.
        var claimOrgIdStr = httpContext.User.FindFirst("organization_id")?.Value;
        if (!string.IsNullOrEmpty(claimOrgIdStr) && long.TryParse(claimOrgIdStr, out var claimOrgId))
        {
            _cachedOrganizationId = claimOrgId;
            _cachedOrganizationPublicId = _dbContext.Organizations
                .AsNoTracking()
                .Where(o => o.Id == claimOrgId)
                .Select(o => (Guid?)o.PublicId)
                .FirstOrDefault();
            return;
        }

        if (httpContext.Request.Headers.ContainsKey(OrganizationIdHeader))
        {
            _logger.LogDebug("X-Organization-Id header is deprecated and will be ignored. Organization is auto-resolved from membership.");
        }

        // This may run LoadUserFromDatabase now, so organization resolution can cost a user query
        // as well.
        var userId = UserId;
        if (userId is null)
        {
            return;
        }

        // IgnoreQueryFilters turns off global filters for the whole query, including the joined
        // Organizations, which is why deleted organizations are excluded explicitly; with no
        // ordering, a user in several organizations gets whichever row the database returns first.
        var membership = _dbContext.OrganizationMembers
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Join(
                _dbContext.Organizations.AsNoTracking(),
                m => m.OrganizationId,
                o => o.Id,
                (m, o) => new { m, o })
            .Where(x => x.m.UserId == userId.Value && !x.o.IsDeleted)
            .Select(x => new { x.o.Id, x.o.PublicId })
            .FirstOrDefault();

        // No live membership leaves both organization fields null, which GetRequiredOrganizationId
        // turns into an exception.
        if (membership is not null)
        {
            _cachedOrganizationId = membership.Id;
            _cachedOrganizationPublicId = membership.PublicId;
        }
    }
}
