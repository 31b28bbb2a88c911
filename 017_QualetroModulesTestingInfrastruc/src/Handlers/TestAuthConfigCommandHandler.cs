/*
 * Checks an auth configuration by preparing credentials and sending one probe request to a
 * caller-supplied URL, then reports the status, timing and any error. Handle resolves the project
 * and the read-only guard target, and maps the request's auth config. A stored config then
 * replaces that mapped config when one exists: first the environment's config, otherwise the
 * project's most recently modified suite override. Placeholders are substituted, and type-specific
 * preparation runs for OAuth2, JWT, OAuth1, Digest, AWS SigV4, Hawk and NTLM before the auth is
 * applied to the headers and URL. Errors in preparing or sending come back as unsuccessful results
 * and are not thrown.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.TestAuthConfig;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class TestAuthConfigCommandHandler : ICommandHandler<TestAuthConfigCommand, TestAuthResultDto>
{
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly TestingDbContext _testingDbContext;
    private readonly IHttpProxyService _httpProxyService;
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
    private readonly IReadOnlyEnvironmentGuardResolver _readOnlyGuardResolver;
    /// <summary>
    /// The same 15-second limit applies to the Digest challenge probe and to the final request, so
    /// a Digest test can take up to about 30 seconds.
    /// </summary>
    private const int ProbeTimeoutSeconds = 15;

    public TestAuthConfigCommandHandler(
        ProjectsDbContext projectsDbContext,
        TestingDbContext testingDbContext,
        IHttpProxyService httpProxyService,
        IAuthResolutionService authResolutionService,
        IAuthConfigSerializer authConfigSerializer,
        IOAuth2TokenRefreshService oauth2TokenRefreshService,
        IOAuth2TokenService oauth2TokenService,
        IJwtGenerationService jwtGenerationService,
        IOAuth1SignatureService oauth1SignatureService,
        IDigestAuthHandler digestAuthHandler,
        IAwsSigV4SignatureService awsSigV4SignatureService,
        IHawkAuthService hawkAuthService,
        INtlmAuthHandler ntlmAuthHandler,
        IReadOnlyEnvironmentGuardResolver readOnlyGuardResolver)
    {
        _projectsDbContext = projectsDbContext;
        _testingDbContext = testingDbContext;
        _httpProxyService = httpProxyService;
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
        _readOnlyGuardResolver = readOnlyGuardResolver;
    }

    public async Task<TestAuthResultDto> Handle(TestAuthConfigCommand request, CancellationToken cancellationToken)
    {
        // The project is looked up within the caller's organization, and the later environment and
        // suite queries filter by this internal id.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Resolve the read-only target so a challenge-negotiation probe (e.g. a
        // Digest 401 challenge) never reaches a read-only sandbox or production URL.
        var readOnlyTarget = await _readOnlyGuardResolver.ResolveAsync(
            request.OrganizationId,
            request.ProjectPublicId,
            request.EnvironmentPublicId,
            cancellationToken);

        // Map the incoming AuthConfig to domain type for processing
        var authConfig = AuthConfigMapper.MapToAuthConfig(request.AuthConfig);
        // The type is captured before any stored override replaces authConfig, so every result
        // reports the type the caller submitted, even when a different stored config was tested.
        var resolvedAuthType = authConfig.Type;

        // Check if there's a stored override that would take precedence
        string? storedAuthJson = null;

        // The environment query also filters by project id, so an environment from another project
        // returns the long default 0.
        if (request.EnvironmentPublicId.HasValue)
        {
            var envId = await _projectsDbContext.Environments
                .Where(e => e.PublicId == request.EnvironmentPublicId.Value && e.ProjectId == projectId)
                .Select(e => e.Id)
                .FirstOrDefaultAsync(cancellationToken);

            // A result of 0 means no matching environment was found, so the environment auth
            // lookup is skipped.
            if (envId > 0)
            {
                storedAuthJson = await _testingDbContext.EnvironmentAuthConfigs
                    .Where(eac => eac.EnvironmentId == envId)
                    .Select(eac => eac.AuthConfigJson)
                    .FirstOrDefaultAsync(cancellationToken);
            }
        }

        // This runs when no environment was given, the environment was not found, or it has no
        // stored config. It takes the override of the most recently modified suite in the project
        // that has one.
        if (storedAuthJson == null)
        {
            storedAuthJson = await _testingDbContext.TestSuites
                .Where(s => s.ProjectId == projectId && s.AuthOverrideJson != null)
                .OrderByDescending(s => s.ModifiedAt)
                .Select(s => s.AuthOverrideJson)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // If a stored config exists, it takes precedence
        if (storedAuthJson != null)
        {
            // A stored config always wins over the submitted one; its JSON is decrypted while it
            // is deserialized.
            authConfig = _authConfigSerializer.DeserializeAndDecrypt(storedAuthJson);
        }

        // Substitute {{variable}} placeholders with values from the resolved environment
        authConfig = await _authResolutionService.SubstituteVariablesAsync(
            authConfig,
            request.EnvironmentPublicId,
            request.ProjectPublicId,
            request.UserId,
            cancellationToken);

        // The same headers dictionary is handed to the Digest and AWS services, and ApplyAuth then
        // returns the final headers and URL that are sent.
        var headers = new Dictionary<string, string>();
        var url = request.TestUrl;
        var method = request.HttpMethod;
        System.Net.NetworkCredential? ntlmCredentials = null;

        try
        {
            // The type checks run one after another on the current authConfig, and each matching
            // branch replaces it with a resolved form before ApplyAuth.
            if (authConfig is OAuth2AuthConfig oauth2Config)
            {
                // Refresh expired tokens before testing, same as live execution
                long envId = 0;
                // The environment id is looked up again with the same project-scoped query as
                // above.
                if (request.EnvironmentPublicId.HasValue)
                {
                    envId = await _projectsDbContext.Environments
                        .Where(e => e.PublicId == request.EnvironmentPublicId.Value && e.ProjectId == projectId)
                        .Select(e => e.Id)
                        .FirstOrDefaultAsync(cancellationToken);
                }

                string? resolvedToken = null;
                // Token refresh takes an environment id, so it is skipped when there is no
                // environment or it was not found.
                if (envId > 0)
                {
                    resolvedToken = await _oauth2TokenRefreshService.EnsureValidTokenAsync(
                        oauth2Config, envId, cancellationToken);
                }

                // Fallback: resolve fresh token directly if refresh didn't produce one
                resolvedToken ??= (await _oauth2TokenService.RequestTokenAsync(
                    oauth2Config, null, cancellationToken)).AccessToken;

                // The with expression copies the record, setting only the resolved access token.
                authConfig = oauth2Config with { ResolvedAccessToken = resolvedToken };
            }

            if (authConfig is JwtAuthConfig jwtConfig)
            {
                var generatedToken = await _jwtGenerationService.GenerateTokenAsync(jwtConfig);
                authConfig = jwtConfig with { ResolvedToken = generatedToken };
            }

            if (authConfig is OAuth1AuthConfig oauth1Config)
            {
                // The OAuth1 signature covers the method and URL with no body, matching the probe,
                // which sends no body.
                authConfig = await _oauth1SignatureService.GenerateAuthDataAsync(
                    oauth1Config,
                    method,
                    url,
                    requestBody: null);
            }

            if (authConfig is DigestAuthConfig digestConfig)
            {
                // The Digest step may send its own challenge request, so it gets the same timeout
                // and read-only target as the final probe.
                authConfig = await _digestAuthHandler.ResolveDigestAuthAsync(
                    digestConfig,
                    method,
                    url,
                    null,
                    headers,
                    ProbeTimeoutSeconds,
                    readOnlyTarget,
                    cancellationToken);
            }

            if (authConfig is AwsSigV4AuthConfig awsConfig)
            {
                // The AWS signature is computed over the method, URL, an empty body and the
                // current headers dictionary.
                authConfig = await _awsSigV4SignatureService.ComputeSignatureAsync(
                    awsConfig, method, url, null, headers);
            }

            if (authConfig is HawkAuthConfig hawkConfig)
            {
                authConfig = await _hawkAuthService.ComputeHawkAuthAsync(
                    hawkConfig, method, url, null, null);
            }

            if (authConfig is NtlmAuthConfig ntlmConfig)
            {
                // NTLM credentials are not headers; they are passed to the proxy separately on the
                // final request.
                ntlmCredentials = _ntlmAuthHandler.CreateCredentials(ntlmConfig);
            }

            (headers, url) = AuthResolutionService.ApplyAuth(authConfig, headers, url);
        }
        catch (Exception ex)
        {
            // Any preparation exception becomes a failed result with status 0 and 0 ms elapsed,
            // and its message is prefixed to show the request was never sent.
            return new TestAuthResultDto(false, 0, null, 0, $"Auth preparation failed: {ex.Message}", resolvedAuthType);
        }

        try
        {
            // An empty headers dictionary is passed as null, no body is sent, and the read-only
            // target is checked again for the final request.
            var response = await _httpProxyService.ExecuteRequestAsync(
                url, method,
                headers.Count > 0 ? headers : null,
                null,
                ProbeTimeoutSeconds,
                readOnlyTarget,
                cancellationToken,
                ntlmCredentials: ntlmCredentials);

            if (response.Error != null)
            {
                // When the proxy reports an error, that error is returned with whatever status and
                // timing the proxy filled in.
                return new TestAuthResultDto(false, response.StatusCode, response.StatusText, response.ElapsedMilliseconds, response.Error, resolvedAuthType);
            }

            // Both 2xx and 3xx count as success: for example, 302 succeeds, while 401 fails with
            // "Server returned 401 " followed by the status text.
            var success = response.StatusCode >= 200 && response.StatusCode < 400;
            return new TestAuthResultDto(
                success,
                response.StatusCode,
                response.StatusText,
                response.ElapsedMilliseconds,
                success ? null : $"Server returned {response.StatusCode} {response.StatusText}",
                resolvedAuthType);
        }
        catch (Exception ex)
        {
            // Exceptions thrown while sending are reported with status 0 and no timing, separately
            // from preparation failures.
            return new TestAuthResultDto(false, 0, null, 0, $"Request failed: {ex.Message}", resolvedAuthType);
        }
    }
}
