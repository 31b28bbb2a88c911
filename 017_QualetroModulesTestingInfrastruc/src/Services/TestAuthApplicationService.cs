/*
 * Works out which authentication a test request should carry, then turns it into final headers, a
 * URL and optional NTLM credentials. Resolution comes first: a CLI override wins, otherwise the
 * test case's or environment's configured auth is looked up, and OAuth2 configs get an access
 * token attached. Application comes second, because OAuth1, Digest, AWS SigV4 and Hawk data depend
 * on the request's method, URL and body. PreResolveAuthAsync runs the first phase ahead of a
 * batch, and ResolveAndApplyAsync chains both phases for a single request.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class TestAuthApplicationService : ITestAuthApplicationService
{
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuthResolutionService _authResolutionService;
    private readonly IAuthConfigSerializer _authConfigSerializer;
    private readonly IOAuth2TokenRefreshService _oauth2TokenRefreshService;
    private readonly IOAuth2TokenService _oauth2TokenService;
    private readonly IJwtGenerationService _jwtGenerationService;
    private readonly IOAuth1SignatureService _oauth1SignatureService;
    private readonly IDigestAuthHandler _digestAuthHandler;
    private readonly IAwsSigV4SignatureService _awsSigV4SignatureService;
    private readonly IHawkAuthService _hawkAuthService;
    private readonly INtlmAuthHandler _ntlmAuthHandler;

    public TestAuthApplicationService(
        ProjectsDbContext projectsDbContext,
        IAuthResolutionService authResolutionService,
        IAuthConfigSerializer authConfigSerializer,
        IOAuth2TokenRefreshService oauth2TokenRefreshService,
        IOAuth2TokenService oauth2TokenService,
        IJwtGenerationService jwtGenerationService,
        IOAuth1SignatureService oauth1SignatureService,
        IDigestAuthHandler digestAuthHandler,
        IAwsSigV4SignatureService awsSigV4SignatureService,
        IHawkAuthService hawkAuthService,
        INtlmAuthHandler ntlmAuthHandler)
    {
        _projectsDbContext = projectsDbContext;
        _authResolutionService = authResolutionService;
        _authConfigSerializer = authConfigSerializer;
        _oauth2TokenRefreshService = oauth2TokenRefreshService;
        _oauth2TokenService = oauth2TokenService;
        _jwtGenerationService = jwtGenerationService;
        _oauth1SignatureService = oauth1SignatureService;
        _digestAuthHandler = digestAuthHandler;
        _awsSigV4SignatureService = awsSigV4SignatureService;
        _hawkAuthService = hawkAuthService;
        _ntlmAuthHandler = ntlmAuthHandler;
    }

    /// <summary>
    /// One-stop resolve + apply. Production-normal pre-resolves before the run instead;
    /// this remains for single-test paths and parity with the pre-consolidation contract.
    /// </summary>
    public async Task<AppliedRequestAuth> ResolveAndApplyAsync(
        TestAuthApplicationContext context,
        CancellationToken ct)
    {
        var resolvedAuth = await ResolveEffectiveAuthAsync(
            new TestAuthResolutionContext(
                context.TestCaseId,
                context.CliAuthConfigOverrideJson,
                context.EnvironmentPublicId,
                context.ProjectPublicId,
                context.UserId),
            ct);

        return await ApplyResolvedAuthAsync(resolvedAuth, context, ct);
    }

    /// <summary>
    /// The override JSON is tried first, then the test case's resolution, then the environment's.
    /// An override that deserializes to null falls through because of ??=. Only OAuth2 configs are
    /// changed here; every other type is returned exactly as resolved.
    /// </summary>
    public async Task<AuthConfig?> ResolveEffectiveAuthAsync(
        TestAuthResolutionContext context,
        CancellationToken ct)
    {
        // 1. CLI override (with classic CLI fallback to no-auth, which belongs to the caller)
        AuthConfig? authConfig = null;
        if (!string.IsNullOrEmpty(context.CliAuthConfigOverrideJson))
        {
            authConfig = _authConfigSerializer.Deserialize(context.CliAuthConfigOverrideJson);
        }

        // 2. Explicit auth → inherited resolution
        authConfig ??= context.TestCaseId.HasValue
            ? (await _authResolutionService.ResolveAuthAsync(
                context.TestCaseId.Value, context.EnvironmentPublicId,
                context.ProjectPublicId, context.UserId, ct))?.Config
            : context.EnvironmentPublicId.HasValue
                ? (await _authResolutionService.ResolveEnvironmentAuthAsync(
                    context.EnvironmentPublicId.Value, context.ProjectPublicId, context.UserId, ct))
                    ?.Config
                : null;

        if (authConfig == null)
        {
            return null;
        }

        // Resolve OAuth2 token via refresh service (with environment)
        if (authConfig is OAuth2AuthConfig oauth2Config)
        {
            // Stays 0 when no environment id is given or no environment with that id exists in the
            // project, because FirstOrDefaultAsync yields the default long. In that case the
            // refresh service is skipped.
            long environmentId = 0;
            if (context.EnvironmentPublicId.HasValue)
            {
                environmentId = await _projectsDbContext.Environments
                    .Where(e => e.PublicId == context.EnvironmentPublicId.Value &&
                               e.Project.PublicId == context.ProjectPublicId)
                    .Select(e => e.Id)
                    .FirstOrDefaultAsync(ct);
            }

            string? resolvedToken = environmentId > 0
                ? await _oauth2TokenRefreshService.EnsureValidTokenAsync(oauth2Config, environmentId, ct)
                : null;

            // When no environment matched, or the refresh service returned null, a new token is
            // requested directly.
            resolvedToken ??= (await _oauth2TokenService.RequestTokenAsync(oauth2Config, null, ct)).AccessToken;

            // with produces a copy, so the config object returned by resolution is not modified.
            authConfig = oauth2Config with { ResolvedAccessToken = resolvedToken };
        }

        return authConfig;
    }

    public async Task<IReadOnlyDictionary<long, PreResolvedAuth>> PreResolveAuthAsync(
        IEnumerable<long> testCaseIds,
        string? cliAuthConfigOverrideJson,
        Guid? environmentPublicId,
        Guid projectPublicId,
        long userId,
        CancellationToken ct)
    {
        var resolved = new Dictionary<long, PreResolvedAuth>();

        // Distinct makes each id resolve once. An exception for one id is stored as that id's
        // error message and the loop moves on, so per-id failures never escape this method.
        foreach (var testCaseId in testCaseIds.Distinct())
        {
            try
            {
                var config = await ResolveEffectiveAuthAsync(
                    new TestAuthResolutionContext(
                        testCaseId, cliAuthConfigOverrideJson, environmentPublicId,
                        projectPublicId, userId),
                    ct);
                // A config that resolved to null is recorded the same way, with a null error.
                resolved[testCaseId] = new PreResolvedAuth(config, null);
            }
            catch (Exception ex)
            {
                resolved[testCaseId] = new PreResolvedAuth(null, ex.Message);
            }
        }

        return resolved;
    }

    public async Task<AppliedRequestAuth> ApplyResolvedAuthAsync(
        AuthConfig? authConfig,
        TestAuthApplicationContext context,
        CancellationToken ct)
    {
        // Both values are reassigned by ApplyAuth at the end, after any signing below.
        var headers = context.ResolvedHeaders;
        var url = context.ResolvedUrl;

        // Read-only target suppresses the credential for mutating methods.
        if (context.ReadOnlyTarget.Blocks(context.Method))
        {
            // The read-only check comes before the null check and before any signing, so a blocked
            // method gets the request back unchanged and no token or signature is computed.
            return new AppliedRequestAuth(headers, url, null);
        }

        if (authConfig == null)
        {
            return new AppliedRequestAuth(headers, url, null);
        }

        // Set only for NTLM, where the credential is returned alongside the headers and URL.
        NetworkCredential? ntlmCredentials = null;

        // The type checks run in order against the current authConfig, and each one replaces it
        // with a version that carries computed data. JWT generation needs no request details; the
        // later checks use the method, URL and body.
        if (authConfig is JwtAuthConfig jwtConfig)
        {
            var resolvedJwtToken = await _jwtGenerationService.GenerateTokenAsync(jwtConfig);
            authConfig = jwtConfig with { ResolvedToken = resolvedJwtToken };
        }

        if (authConfig is OAuth1AuthConfig oauth1Config)
        {
            // Request-bound signatures are generated here, where method, URL and body are known.
            authConfig = await _oauth1SignatureService.GenerateAuthDataAsync(
                oauth1Config, context.Method, url, context.ResolvedBody);
        }

        if (authConfig is DigestAuthConfig digestConfig)
        {
            // Two-request challenge orchestration; RFC 2617 response code stays pure.
            authConfig = await _digestAuthHandler.ResolveDigestAuthAsync(
                digestConfig, context.Method, url, context.ResolvedBody, headers,
                context.TimeoutSeconds, context.ReadOnlyTarget, ct);
        }

        if (authConfig is AwsSigV4AuthConfig awsConfig)
        {
            authConfig = await _awsSigV4SignatureService.ComputeSignatureAsync(
                awsConfig, context.Method, url, context.ResolvedBody, headers);
        }

        if (authConfig is HawkAuthConfig hawkConfig)
        {
            authConfig = await _hawkAuthService.ComputeHawkAuthAsync(
                hawkConfig, context.Method, url, context.ResolvedBody,
                context.ContentType);
        }

        if (authConfig is NtlmAuthConfig ntlmConfig)
        {
            ntlmCredentials = _ntlmAuthHandler.CreateCredentials(ntlmConfig);
        }

        (headers, url) = AuthResolutionService.ApplyAuth(authConfig, headers, url);

        // ApplyAuth runs for every config type, NTLM included, and its headers and URL are what
        // the caller receives.
        return new AppliedRequestAuth(headers, url, ntlmCredentials);
    }
}
