/*
 * Decides which auth configuration applies to a test case run and fills environment variable
 * placeholders into its string fields. ResolveAuthAsync checks the test case first, then its
 * suite, then the environment. AuthMode.None at the case or suite level stops with null, and a
 * Custom override with stored JSON is decrypted and used. Otherwise the environment's stored
 * config is used, and the ResolvedAuth records which level supplied it. Every chosen config passes
 * through SubstituteVariablesAsync, which loads the environment's variables, secrets included, and
 * rebuilds the config record with substituted values. The static ApplyAuth writes a config
 * straight into a caller's header dictionary and URL.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class AuthResolutionService : IAuthResolutionService
{
    /// <summary>
    /// Test cases, suites and environment auth configs are read through this context. Environment
    /// ids are looked up through the separate projects context.
    /// </summary>
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuthConfigSerializer _serializer;
    private readonly IVariableSubstitutionService _variableSubstitution;
    private readonly IProjectsModule _projectsModule;

    public AuthResolutionService(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IAuthConfigSerializer serializer,
        IVariableSubstitutionService variableSubstitution,
        IProjectsModule projectsModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _serializer = serializer;
        _variableSubstitution = variableSubstitution;
        _projectsModule = projectsModule;
    }

    /// <summary>
    /// When an environment is given, the environment and project ids select both the variable set
    /// for substitution and the fallback config.
    /// </summary>
    public async Task<ResolvedAuth?> ResolveAuthAsync(
        long testCaseId,
        Guid? environmentPublicId,
        Guid projectPublicId,
        long userId,
        CancellationToken ct)
    {
        // FirstAsync throws when no test case has this id. The Include is needed because the
        // suite's auth settings are read below, and AsNoTracking fits because nothing here is
        // saved.
        var testCase = await _dbContext.TestCases
            .AsNoTracking()
            .Include(tc => tc.TestSuite)
            .FirstAsync(tc => tc.Id == testCaseId, ct);

        // Check test case level override
        if (testCase.AuthMode == AuthMode.None)
            return null;

        // Custom mode with no stored JSON, or any mode other than None and Custom, does not return
        // here and falls through to the suite check.
        if (testCase.AuthMode == AuthMode.Custom && testCase.AuthOverrideJson is not null)
        {
            var config = _serializer.DeserializeAndDecrypt(testCase.AuthOverrideJson);
            var substituted = await SubstituteVariablesAsync(config, environmentPublicId, projectPublicId, userId, ct);
            return new ResolvedAuth(substituted, "testCase");
        }

        // Check suite level override
        var suite = testCase.TestSuite;
        // A suite set to None blocks environment inheritance even when an environment id was
        // supplied.
        if (suite.AuthMode == AuthMode.None)
            return null;

        if (suite.AuthMode == AuthMode.Custom && suite.AuthOverrideJson is not null)
        {
            var config = _serializer.DeserializeAndDecrypt(suite.AuthOverrideJson);
            var substituted = await SubstituteVariablesAsync(config, environmentPublicId, projectPublicId, userId, ct);
            return new ResolvedAuth(substituted, "suite");
        }

        // Inherit from environment
        if (environmentPublicId is null)
            return null;

        return await ResolveEnvironmentAuthAsync(environmentPublicId.Value, projectPublicId, userId, ct);
    }

    /// <summary>
    /// This method is public and can be called directly. An unknown environment, or one belonging
    /// to a different project, gives null here rather than an error.
    /// </summary>
    public async Task<ResolvedAuth?> ResolveEnvironmentAuthAsync(
        Guid environmentPublicId,
        Guid projectPublicId,
        long userId,
        CancellationToken ct)
    {
        // Resolve environment PublicId to internal Id
        var environmentId = await _projectsDbContext.Environments
            .Where(e => e.PublicId == environmentPublicId && e.Project.PublicId == projectPublicId)
            .Select(e => e.Id)
            .FirstOrDefaultAsync(ct);

        // FirstOrDefaultAsync yields the default 0 when no environment matches both the
        // environment and project public ids, so 0 is treated as not found.
        if (environmentId == 0)
            return null;

        var envAuth = await _dbContext.EnvironmentAuthConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.EnvironmentId == environmentId, ct);

        // No stored row means the environment has no auth configured.
        if (envAuth is null)
            return null;

        var config = _serializer.DeserializeAndDecrypt(envAuth.AuthConfigJson);

        // A stored None config is treated the same as no config, and the variable lookup is
        // skipped.
        if (config is NoneAuthConfig)
            return null;

        var substituted = await SubstituteVariablesAsync(config, environmentPublicId, projectPublicId, userId, ct);
        return new ResolvedAuth(substituted, "environment");
    }

    /// <summary>
    /// Without an environment, the config is returned unchanged, so any placeholders in it stay as
    /// written.
    /// </summary>
    public async Task<AuthConfig> SubstituteVariablesAsync(
        AuthConfig config,
        Guid? environmentPublicId,
        Guid projectPublicId,
        long userId,
        CancellationToken ct)
    {
        if (environmentPublicId is null)
            return config;

        // Secrets are included so that secret variables can fill passwords, keys and tokens. A
        // null result throws NotFoundException with code ENVIRONMENT_NOT_FOUND. This differs from
        // ResolveEnvironmentAuthAsync, which returns null for an unknown environment.
        var variables = await _projectsModule.GetEnvironmentVariablesInProjectAsync(
            projectPublicId, environmentPublicId.Value, includeSecrets: true, injectBaseUrl: false, ct)
            ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        return SubstituteFields(config, variables);
    }

    /// <summary>
    /// Each branch uses a with-expression, so the input record is left as is and every property not
    /// listed, such as the HeaderPrefix, the In value or the resolved tokens, is copied unchanged.
    /// Optional fields that are null stay null, while required fields go through Sub, which turns
    /// null into "". Types not listed, such as NoneAuthConfig, are returned as they are.
    /// </summary>
    private AuthConfig SubstituteFields(
        AuthConfig config,
        IReadOnlyList<Projects.Contracts.Dtos.EnvironmentVariableDto> variables)
    {
        return config switch
        {
            BasicAuthConfig basic => basic with
            {
                Username = Sub(basic.Username, variables),
                Password = Sub(basic.Password, variables)
            },
            BearerAuthConfig bearer => bearer with
            {
                Token = Sub(bearer.Token, variables)
            },
            ApiKeyAuthConfig apiKey => apiKey with
            {
                KeyName = Sub(apiKey.KeyName, variables),
                KeyValue = Sub(apiKey.KeyValue, variables)
            },
            OAuth2AuthConfig oauth2 => oauth2 with
            {
                TokenUrl = Sub(oauth2.TokenUrl, variables),
                AuthUrl = oauth2.AuthUrl is not null ? Sub(oauth2.AuthUrl, variables) : null,
                CallbackUrl = oauth2.CallbackUrl is not null ? Sub(oauth2.CallbackUrl, variables) : null,
                ClientId = Sub(oauth2.ClientId, variables),
                ClientSecret = Sub(oauth2.ClientSecret, variables),
                Scope = oauth2.Scope is not null ? Sub(oauth2.Scope, variables) : null,
                Audience = oauth2.Audience is not null ? Sub(oauth2.Audience, variables) : null,
                ResourceOwnerUsername = oauth2.ResourceOwnerUsername is not null ? Sub(oauth2.ResourceOwnerUsername, variables) : null,
                ResourceOwnerPassword = oauth2.ResourceOwnerPassword is not null ? Sub(oauth2.ResourceOwnerPassword, variables) : null,
                RefreshTokenUrl = oauth2.RefreshTokenUrl is not null ? Sub(oauth2.RefreshTokenUrl, variables) : null,
                CustomTokenParameters = SubDictionary(oauth2.CustomTokenParameters, variables),
                CustomAuthParameters = SubDictionary(oauth2.CustomAuthParameters, variables),
                CustomRefreshParameters = SubDictionary(oauth2.CustomRefreshParameters, variables)
            },
            JwtAuthConfig jwt => jwt with
            {
                Secret = jwt.Secret is not null ? Sub(jwt.Secret, variables) : null,
                PrivateKey = jwt.PrivateKey is not null ? Sub(jwt.PrivateKey, variables) : null,
                PayloadJson = Sub(jwt.PayloadJson, variables),
                CustomHeadersJson = jwt.CustomHeadersJson is not null ? Sub(jwt.CustomHeadersJson, variables) : null
            },
            OAuth1AuthConfig oauth1 => oauth1 with
            {
                ConsumerKey = Sub(oauth1.ConsumerKey, variables),
                ConsumerSecret = Sub(oauth1.ConsumerSecret, variables),
                AccessToken = Sub(oauth1.AccessToken, variables),
                TokenSecret = Sub(oauth1.TokenSecret, variables),
                CallbackUrl = oauth1.CallbackUrl is not null ? Sub(oauth1.CallbackUrl, variables) : null,
                Verifier = oauth1.Verifier is not null ? Sub(oauth1.Verifier, variables) : null,
                Realm = oauth1.Realm is not null ? Sub(oauth1.Realm, variables) : null
            },
            DigestAuthConfig digest => digest with
            {
                Username = Sub(digest.Username, variables),
                Password = Sub(digest.Password, variables),
                Realm = digest.Realm is not null ? Sub(digest.Realm, variables) : null,
                Nonce = digest.Nonce is not null ? Sub(digest.Nonce, variables) : null,
                ClientNonce = digest.ClientNonce is not null ? Sub(digest.ClientNonce, variables) : null,
                Opaque = digest.Opaque is not null ? Sub(digest.Opaque, variables) : null
            },
            AwsSigV4AuthConfig aws => aws with
            {
                AccessKey = Sub(aws.AccessKey, variables),
                SecretKey = Sub(aws.SecretKey, variables),
                SessionToken = aws.SessionToken is not null ? Sub(aws.SessionToken, variables) : null,
                Region = Sub(aws.Region, variables),
                Service = Sub(aws.Service, variables)
            },
            HawkAuthConfig hawk => hawk with
            {
                HawkAuthId = Sub(hawk.HawkAuthId, variables),
                HawkAuthKey = Sub(hawk.HawkAuthKey, variables),
                User = hawk.User is not null ? Sub(hawk.User, variables) : null,
                Ext = hawk.Ext is not null ? Sub(hawk.Ext, variables) : null,
                App = hawk.App is not null ? Sub(hawk.App, variables) : null,
                Dlg = hawk.Dlg is not null ? Sub(hawk.Dlg, variables) : null
            },
            NtlmAuthConfig ntlm => ntlm with
            {
                Username = Sub(ntlm.Username, variables),
                Password = Sub(ntlm.Password, variables),
                Domain = ntlm.Domain is not null ? Sub(ntlm.Domain, variables) : null,
                Workstation = ntlm.Workstation is not null ? Sub(ntlm.Workstation, variables) : null
            },
            _ => config
        };
    }

    /// <summary>
    /// Null becomes "", and an empty template is returned without calling the substitution service.
    /// Otherwise only the Result string of the substitution outcome is kept.
    /// </summary>
    private string Sub(string template, IReadOnlyList<Projects.Contracts.Dtos.EnvironmentVariableDto> variables)
    {
        if (string.IsNullOrEmpty(template))
            return template ?? "";
        var result = _variableSubstitution.Substitute(template, variables);
        return result.Result;
    }

    private Dictionary<string, string>? SubDictionary(
        Dictionary<string, string>? dict,
        IReadOnlyList<Projects.Contracts.Dtos.EnvironmentVariableDto> variables)
    {
        // A null or empty dictionary is returned as the same instance. Otherwise a new dictionary
        // is built with the same keys and substituted values. It uses the default comparer, so any
        // custom key comparer on the input is not carried over.
        if (dict is null || dict.Count == 0) return dict;
        var result = new Dictionary<string, string>(dict.Count);
        foreach (var (key, value) in dict)
            result[key] = Sub(value, variables);
        return result;
    }

    /// <summary>
    /// Writes into the caller's headers dictionary and returns that same instance, together with a
    /// possibly extended URL. Unlike AuthRequestApplier.Build, query values are appended to the URL
    /// string rather than collected. Bearer and Basic always write a header, even with empty
    /// values. None, NTLM, an unrecognised In value and any type not listed leave both the headers
    /// and the URL as they were.
    /// </summary>
    public static (Dictionary<string, string> Headers, string Url) ApplyAuth(
        Qualetro.Modules.Testing.Domain.ValueObjects.AuthConfig config,
        Dictionary<string, string> headers,
        string url)
    {
        switch (config)
        {
            case Qualetro.Modules.Testing.Domain.ValueObjects.BearerAuthConfig bearer:
                headers["Authorization"] = $"Bearer {bearer.Token}";
                break;

            case Qualetro.Modules.Testing.Domain.ValueObjects.BasicAuthConfig basic:
                var credentials = Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes($"{basic.Username}:{basic.Password}"));
                headers["Authorization"] = $"Basic {credentials}";
                break;

            case Qualetro.Modules.Testing.Domain.ValueObjects.ApiKeyAuthConfig apiKey when apiKey.In == "header":
                if (!string.IsNullOrEmpty(apiKey.KeyName))
                    headers[apiKey.KeyName] = apiKey.KeyValue;
                break;

            case Qualetro.Modules.Testing.Domain.ValueObjects.ApiKeyAuthConfig apiKey when apiKey.In == "query":
                if (!string.IsNullOrEmpty(apiKey.KeyName))
                {
                    var separator = url.Contains('?') ? "&" : "?";
                    url = $"{url}{separator}{Uri.EscapeDataString(apiKey.KeyName)}={Uri.EscapeDataString(apiKey.KeyValue)}";
                }
                break;

            case Qualetro.Modules.Testing.Domain.ValueObjects.OAuth2AuthConfig oauth2 when !string.IsNullOrEmpty(oauth2.ResolvedAccessToken):
                headers["Authorization"] = $"{oauth2.HeaderPrefix} {oauth2.ResolvedAccessToken}";
                break;

            // This case must come before the general JwtAuthConfig case below, which catches every
            // other AddTo value and sends the token as a header.
            case Qualetro.Modules.Testing.Domain.ValueObjects.JwtAuthConfig jwt when jwt.AddTo == "queryParam":
                if (!string.IsNullOrEmpty(jwt.ResolvedToken))
                {
                    var qs = url.Contains('?') ? "&" : "?";
                    url = $"{url}{qs}token={Uri.EscapeDataString(jwt.ResolvedToken)}";
                }
                break;

            case Qualetro.Modules.Testing.Domain.ValueObjects.JwtAuthConfig jwt:
                if (!string.IsNullOrEmpty(jwt.ResolvedToken))
                    headers["Authorization"] = $"{jwt.HeaderPrefix} {jwt.ResolvedToken}";
                break;

            // When both are resolved, the header case wins because it is tested first.
            case Qualetro.Modules.Testing.Domain.ValueObjects.OAuth1AuthConfig oauth1 when !string.IsNullOrEmpty(oauth1.ResolvedAuthHeader):
                headers["Authorization"] = oauth1.ResolvedAuthHeader;
                break;

            case Qualetro.Modules.Testing.Domain.ValueObjects.OAuth1AuthConfig oauth1 when oauth1.ResolvedAuthParams is not null && oauth1.AddDataTo == "url":
                var oauth1Qs = string.Join("&", oauth1.ResolvedAuthParams.Select(p =>
                    $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
                var oauth1Sep = url.Contains('?') ? "&" : "?";
                url = $"{url}{oauth1Sep}{oauth1Qs}";
                break;

            case Qualetro.Modules.Testing.Domain.ValueObjects.DigestAuthConfig digest when !string.IsNullOrEmpty(digest.ResolvedAuthHeader):
                headers["Authorization"] = digest.ResolvedAuthHeader;
                break;

            // Each resolved header overwrites any entry of the same name. Whether names match
            // regardless of case depends on the comparer of the caller's dictionary.
            case Qualetro.Modules.Testing.Domain.ValueObjects.AwsSigV4AuthConfig aws when aws.ResolvedHeaders is not null:
                foreach (var (key, value) in aws.ResolvedHeaders)
                    headers[key] = value;
                break;

            case Qualetro.Modules.Testing.Domain.ValueObjects.HawkAuthConfig hawk when !string.IsNullOrEmpty(hawk.ResolvedAuthHeader):
                headers["Authorization"] = hawk.ResolvedAuthHeader;
                break;
        }

        return (headers, url);
    }
}
