/*
 * Wraps the Auth0 Management API and the tenant's public endpoints to send password-change emails,
 * manage SAML enterprise connections, revoke user sessions and patch user profile and metadata
 * fields. The constructor reads the options once, and each management call first obtains a
 * client-credentials bearer token from GetAccessTokenAsync, which caches it in two instance fields
 * until shortly before it expires. The connection operations (create, update, delete) throw
 * Auth0ManagementException on transport failure or a rejected status. The user-level updates are
 * best-effort: they log warnings and return without throwing. SAML payloads are assembled by
 * BuildSamlOptions, and creation is followed by EnableSpaClientAsync so the new connection is
 * attached to the SPA client.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Infrastructure.Configuration;
using Qualetro.Shared.Regions;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

public class Auth0ManagementService : IAuth0ManagementService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<Auth0ManagementService> _logger;
    /// <summary>
    /// Host for every Management API call, the token endpoint and the token audience. It is taken
    /// from ManagementDomain, falling back to Domain.
    /// </summary>
    private readonly string _domain;
    /// <summary>
    /// Host for the public endpoints: the password-change request and the login callback URL
    /// returned on connection creation. It falls back to _domain, so with only Domain configured,
    /// for example "tenant.eu.auth0.com", both hosts are the same.
    /// </summary>
    private readonly string _issuerDomain;
    /// <summary>
    /// Not validated by the constructor and may be blank. Each method that needs it checks for
    /// that: password change throws, SAML creation skips enabled_clients, enabling and
    /// idpinitiated.
    /// </summary>
    private readonly string _spaClientId;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _connection;
    /// <summary>
    /// Cached management token shared by all calls on this instance, valid while UtcNow is before
    /// _tokenExpiry.
    /// </summary>
    private string? _accessToken;
    /// <summary>
    /// MinValue makes the first GetAccessTokenAsync call always fetch a token.
    /// </summary>
    private DateTime _tokenExpiry = DateTime.MinValue;

    public Auth0ManagementService(
        HttpClient httpClient,
        IOptions<Auth0ManagementOptions> options,
        ILogger<Auth0ManagementService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;

        var opts = options.Value;
        // ManagementDomain wins over Domain. Construction fails if both are null, and it also
        // fails when the management client id or secret is missing.
        _domain = opts.ManagementDomain ?? opts.Domain ?? throw new InvalidOperationException("Auth0:Domain is not configured");
        _issuerDomain = opts.Domain ?? _domain;
        _spaClientId = opts.ClientId;
        _clientId = opts.ManagementApiClientId ?? throw new InvalidOperationException("Auth0:ManagementApiClientId is not configured");
        _clientSecret = opts.ManagementApiClientSecret ?? throw new InvalidOperationException("Auth0:ManagementApiClientSecret is not configured");
        // Database connection name used only by RequestPasswordChangeAsync.
        _connection = opts.Connection ?? "Username-Password-Authentication";
    }

    /// <summary>
    /// Posts to the public dbconnections endpoint with the SPA client id, so no management token is
    /// fetched. A rejected status is logged and rethrown as InvalidOperationException rather than
    /// Auth0ManagementException. Exceptions from SendAsync itself propagate unwrapped.
    /// </summary>
    public async Task RequestPasswordChangeAsync(string email, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_spaClientId))
        {
            throw new InvalidOperationException("Auth0:ClientId is not configured (required for password change emails)");
        }

        var request = new HttpRequestMessage(HttpMethod.Post, $"https://{_issuerDomain}/dbconnections/change_password")
        {
            Content = JsonContent.Create(new
            {
                client_id = _spaClientId,
                email = email,
                connection = _connection
            })
        };

        var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogError("Auth0 password change request failed: {StatusCode} - {Error}", response.StatusCode, error);
            throw new InvalidOperationException($"Failed to request password change: {response.StatusCode}");
        }

        _logger.LogInformation("Password change email requested for {Email}", email);
    }

    /// <summary>
    /// Creates a samlp connection and returns its Auth0 id together with the SP entity id and ACS
    /// URL, which are computed locally rather than read from the response. Token acquisition runs
    /// outside the try block, so a failed token request surfaces as the raw HttpRequestException or
    /// InvalidOperationException thrown by GetAccessTokenAsync.
    /// </summary>
    public async Task<Auth0ConnectionResult> CreateSamlConnectionAsync(
        string connectionName,
        string displayName,
        SamlConnectionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentNullException.ThrowIfNull(options);

        var token = await GetAccessTokenAsync(cancellationToken);

        // When no SPA client id is configured this stays an empty array, and the connection is
        // created with no enabled clients.
        var enabledClients = new JsonArray();
        if (!string.IsNullOrWhiteSpace(_spaClientId)) enabledClients.Add(_spaClientId);

        var payload = new JsonObject
        {
            ["name"] = connectionName,
            ["display_name"] = displayName,
            ["strategy"] = "samlp",
            ["options"] = BuildSamlOptions(options),
            ["enabled_clients"] = enabledClients
        };
        // Region goes into connection metadata only when it is non-blank.
        // UpdateSamlConnectionAsync applies the same rule.
        if (!string.IsNullOrWhiteSpace(options.Region))
        {
            payload["metadata"] = new JsonObject { ["region"] = options.Region };
        }

        var request = new HttpRequestMessage(HttpMethod.Post, $"https://{_domain}/api/v2/connections")
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        // Only HttpRequestException is wrapped here; cancellation and other exceptions from
        // SendAsync propagate as they are.
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Auth0 Management API call failed for CreateSamlConnection");
            throw new Auth0ManagementException("Failed to reach the SSO service.", innerException: ex);
        }

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogError(
                "Auth0 create SAML connection failed: {StatusCode} - {Error}",
                response.StatusCode, error);
            throw new Auth0ManagementException(
                $"The SAML connection was rejected: {response.StatusCode} {error}",
                statusCode: (int)response.StatusCode);
        }

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        // A body of the JSON literal null parses to null and is reported as an empty response.
        var json = JsonNode.Parse(content)
                   ?? throw new Auth0ManagementException("Empty response from the SSO service.");

        var auth0Id = json["id"]?.GetValue<string>()
                      ?? throw new Auth0ManagementException("The SSO service response is missing the connection id.");

        var entityId = $"urn:auth0:{DeriveTenant(_domain)}:{connectionName}";
        var acsUrl = $"https://{_issuerDomain}/login/callback?connection={connectionName}";

        _logger.LogInformation(
            "Created Auth0 SAML connection {ConnectionName} ({Auth0Id})",
            connectionName, auth0Id);

        // Reuses the token just obtained. This call never throws on HTTP failure, so the result is
        // returned even if enabling the client failed; the only trace is the error log.
        await EnableSpaClientAsync(auth0Id, token, cancellationToken);

        return new Auth0ConnectionResult(auth0Id, entityId, acsUrl);
    }

    /// <summary>
    /// PATCHes the connection's clients list with a single entry that sets the SPA client's status
    /// to true. Without a configured client id it only warns. Failed statuses and
    /// HttpRequestException are logged as errors and swallowed, so the caller's creation still
    /// succeeds.
    /// </summary>
    private async Task EnableSpaClientAsync(string auth0ConnectionId, string token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_spaClientId))
        {
            _logger.LogWarning(
                "No Auth0:ClientId configured — connection {Auth0Id} was created but NOT enabled for any application; logins will fail until a client is enabled.",
                auth0ConnectionId);
            return;
        }

        var payload = new JsonArray
        {
            new JsonObject { ["client_id"] = _spaClientId, ["status"] = true }
        };

        var request = new HttpRequestMessage(
            HttpMethod.Patch,
            $"https://{_domain}/api/v2/connections/{auth0ConnectionId}/clients")
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError(
                    "Auth0 enable SPA client failed for connection {Auth0Id}: {StatusCode} - {Error}. The connection is unusable until the SPA client is enabled.",
                    auth0ConnectionId, response.StatusCode, error);
                return;
            }

            _logger.LogInformation("Enabled SPA client for Auth0 connection {Auth0Id}", auth0ConnectionId);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Auth0 enable SPA client HTTP call failed for connection {Auth0Id}. The connection is unusable until the SPA client is enabled.", auth0ConnectionId);
        }
    }

    /// <summary>
    /// PATCHes the connection with a payload holding only "options" and, when a region is set,
    /// "metadata". Name, display name and enabled clients are not included. Errors are handled like
    /// creation: transport failures and non-success statuses become Auth0ManagementException, and
    /// the status code is carried on the latter.
    /// </summary>
    public async Task UpdateSamlConnectionAsync(
        string auth0ConnectionId,
        SamlConnectionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(auth0ConnectionId);
        ArgumentNullException.ThrowIfNull(options);

        var token = await GetAccessTokenAsync(cancellationToken);

        var payload = new JsonObject { ["options"] = BuildSamlOptions(options) };
        if (!string.IsNullOrWhiteSpace(options.Region))
        {
            payload["metadata"] = new JsonObject { ["region"] = options.Region };
        }

        var request = new HttpRequestMessage(
            HttpMethod.Patch,
            $"https://{_domain}/api/v2/connections/{auth0ConnectionId}")
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Auth0 Management API call failed for UpdateSamlConnection");
            throw new Auth0ManagementException("Failed to reach Auth0 Management API.", innerException: ex);
        }

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogError(
                "Auth0 update SAML connection failed: {StatusCode} - {Error}",
                response.StatusCode, error);
            throw new Auth0ManagementException(
                $"Auth0 rejected SAML connection update: {response.StatusCode} {error}",
                statusCode: (int)response.StatusCode);
        }
    }

    /// <summary>
    /// Deletes a connection by its Auth0 id. Transport failures are wrapped in
    /// Auth0ManagementException. Token-acquisition failures propagate unwrapped, as in the other
    /// connection methods.
    /// </summary>
    public async Task DeleteConnectionAsync(
        string auth0ConnectionId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(auth0ConnectionId);

        var token = await GetAccessTokenAsync(cancellationToken);

        var request = new HttpRequestMessage(
            HttpMethod.Delete,
            $"https://{_domain}/api/v2/connections/{auth0ConnectionId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Auth0 Management API call failed for DeleteConnection");
            throw new Auth0ManagementException("Failed to reach Auth0 Management API.", innerException: ex);
        }

        // Treat 404 as success — delete is idempotent.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogError(
                "Auth0 delete connection failed: {StatusCode} - {Error}",
                response.StatusCode, error);
            throw new Auth0ManagementException(
                $"Auth0 rejected connection delete: {response.StatusCode} {error}",
                statusCode: (int)response.StatusCode);
        }
    }

    public async Task RevokeUserSessionsAsync(
        string auth0UserId,
        CancellationToken cancellationToken = default)
    {
        // Intentionally best-effort: a failure to revoke must not fail the caller.
        if (string.IsNullOrWhiteSpace(auth0UserId))
        {
            return;
        }

        // The broad catch also swallows cancellation during token acquisition. During the send
        // below, only HttpRequestException is caught, so cancellation there still propagates.
        string token;
        try
        {
            token = await GetAccessTokenAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auth0 token acquisition failed during session revoke for {Auth0UserId}", auth0UserId);
            return;
        }

        // User ids such as "auth0|abc123" contain '|', which is escaped to "%7C" so the id stays a
        // single path segment. The other user-level methods escape the same way.
        var escapedUserId = Uri.EscapeDataString(auth0UserId);
        var request = new HttpRequestMessage(
            HttpMethod.Delete,
            $"https://{_domain}/api/v2/users/{escapedUserId}/sessions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            var response = await _httpClient.SendAsync(request, cancellationToken);
            // A 404, meaning the user is unknown, is treated as nothing to revoke and is not
            // logged.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning(
                    "Auth0 revoke sessions failed for {Auth0UserId}: {StatusCode} - {Error}",
                    auth0UserId, response.StatusCode, error);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Auth0 session revoke HTTP call failed for {Auth0UserId}", auth0UserId);
        }
    }

    /// <summary>
    /// Sets the user's email_verified flag. It follows the same best-effort pattern as session
    /// revoke: a blank id returns silently, token failures are logged and swallowed, a 404 is
    /// ignored, and other failures only produce warnings.
    /// </summary>
    public async Task UpdateUserEmailVerifiedAsync(
        string auth0UserId,
        bool emailVerified,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(auth0UserId))
        {
            return;
        }

        string token;
        try
        {
            token = await GetAccessTokenAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auth0 token acquisition failed during email_verified update for {Auth0UserId}", auth0UserId);
            return;
        }

        var escapedUserId = Uri.EscapeDataString(auth0UserId);
        var request = new HttpRequestMessage(
            HttpMethod.Patch,
            $"https://{_domain}/api/v2/users/{escapedUserId}")
        {
            Content = JsonContent.Create(new { email_verified = emailVerified })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning(
                    "Auth0 email_verified update failed for {Auth0UserId}: {StatusCode} - {Error}",
                    auth0UserId, response.StatusCode, error);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Auth0 email_verified HTTP call failed for {Auth0UserId}", auth0UserId);
        }
    }

    /// <summary>
    /// Writes app_metadata.region for the user, using the same best-effort pattern as the other
    /// user updates.
    /// </summary>
    public async Task UpdateUserAppMetadataRegionAsync(
        string auth0UserId,
        RegionCode region,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(auth0UserId))
        {
            return;
        }

        string token;
        try
        {
            token = await GetAccessTokenAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auth0 token acquisition failed during region metadata update for {Auth0UserId}", auth0UserId);
            return;
        }

        // The region text is lower-cased before sending, so a value whose ToString() is "EU" is
        // stored as "eu".
        var regionValue = region.ToString().ToLowerInvariant();
        var escapedUserId = Uri.EscapeDataString(auth0UserId);
        var request = new HttpRequestMessage(
            HttpMethod.Patch,
            $"https://{_domain}/api/v2/users/{escapedUserId}")
        {
            Content = JsonContent.Create(new { app_metadata = new { region = regionValue } })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning(
                    "Auth0 app_metadata.region update failed for {Auth0UserId}: {StatusCode} - {Error}",
                    auth0UserId, response.StatusCode, error);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Auth0 app_metadata.region HTTP call failed for {Auth0UserId}", auth0UserId);
        }
    }

    /// <summary>
    /// Writes app_metadata.rb_org_id for the user, again best-effort: nothing thrown for blank ids,
    /// token failures, 404s or HTTP errors.
    /// </summary>
    public async Task UpdateUserAppMetadataOrgIdAsync(
        string auth0UserId,
        Guid organizationPublicId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(auth0UserId))
        {
            return;
        }

        string token;
        try
        {
            token = await GetAccessTokenAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auth0 token acquisition failed during rb_org_id metadata update for {Auth0UserId}", auth0UserId);
            return;
        }

        // Guid.ToString() yields the default hyphenated 36-character form, and that form is sent
        // as is.
        var escapedOrgId = organizationPublicId.ToString();
        var escapedUserId = Uri.EscapeDataString(auth0UserId);
        var request = new HttpRequestMessage(
            HttpMethod.Patch,
            $"https://{_domain}/api/v2/users/{escapedUserId}")
        {
            Content = JsonContent.Create(new { app_metadata = new { rb_org_id = escapedOrgId } })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogWarning(
                    "Auth0 app_metadata.rb_org_id update failed for {Auth0UserId}: {StatusCode} - {Error}",
                    auth0UserId, response.StatusCode, error);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Auth0 app_metadata.rb_org_id HTTP call failed for {Auth0UserId}", auth0UserId);
        }
    }

    /// <summary>
    /// Builds the connection "options" object, adding a key only when its source value is non-blank
    /// or non-empty. Both metadataUrl and metadataXml are sent if both are set. Creation and update
    /// share it, so their options payloads always match for the same input.
    /// </summary>
    private JsonObject BuildSamlOptions(SamlConnectionOptions options)
    {
        var opts = new JsonObject();

        if (!string.IsNullOrWhiteSpace(options.MetadataUrl))
        {
            opts["metadataUrl"] = options.MetadataUrl;
        }

        if (!string.IsNullOrWhiteSpace(options.MetadataXml))
        {
            opts["metadataXml"] = options.MetadataXml;
        }

        if (!string.IsNullOrWhiteSpace(options.SigningCertificate))
        {
            opts["signingCert"] = options.SigningCertificate;
        }

        // The property pattern is false for both a null and an empty map, so fieldsMap is omitted
        // in either case. Domain aliases below follow the same rule.
        if (options.FieldsMap is { Count: > 0 })
        {
            var fieldsMap = new JsonObject();
            foreach (var kvp in options.FieldsMap)
            {
                fieldsMap[kvp.Key] = kvp.Value;
            }
            opts["fieldsMap"] = fieldsMap;
        }

        if (options.DomainAliases is { Count: > 0 })
        {
            var aliases = new JsonArray();
            foreach (var alias in options.DomainAliases)
            {
                aliases.Add(alias);
            }
            opts["domain_aliases"] = aliases;
        }

        // When an SPA client is configured, IdP-initiated logins are enabled and routed to that
        // client with the code flow and openid, profile and email scopes.
        if (!string.IsNullOrWhiteSpace(_spaClientId))
        {
            opts["idpinitiated"] = new JsonObject
            {
                ["enabled"] = true,
                ["client_id"] = _spaClientId,
                ["client_protocol"] = "oauth2",
                ["client_authorizequery"] = "response_type=code&scope=openid profile email"
            };
        }

        return opts;
    }

    /// <summary>
    /// Takes the text before the first dot as the tenant name. With no dot, or a dot at index 0
    /// such as ".x", the whole domain is returned unchanged.
    /// </summary>
    private static string DeriveTenant(string domain)
    {
        // "tenant.eu.auth0.com" -> "tenant"
        var idx = domain.IndexOf('.');
        return idx > 0 ? domain[..idx] : domain;
    }

    /// <summary>
    /// Returns the cached token while it is still within its recorded expiry. Otherwise it runs a
    /// client-credentials exchange against the management domain, with that domain's /api/v2/ as
    /// audience. A non-success status throws HttpRequestException via EnsureSuccessStatusCode, and
    /// a missing or empty access token throws InvalidOperationException. In both cases the cache is
    /// left unchanged.
    /// </summary>
    private async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _tokenExpiry)
        {
            return _accessToken;
        }

        var request = new HttpRequestMessage(HttpMethod.Post, $"https://{_domain}/oauth/token")
        {
            Content = JsonContent.Create(new
            {
                grant_type = "client_credentials",
                client_id = _clientId,
                client_secret = _clientSecret,
                audience = $"https://{_domain}/api/v2/"
            })
        };

        var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        // JSON field names are matched to the record's properties through
        // TokenResponseJsonContext.Options.
        var tokenResponse = await response.Content.ReadFromJsonAsync<TokenResponse>(
            TokenResponseJsonContext.Options, cancellationToken);
        if (tokenResponse == null || string.IsNullOrEmpty(tokenResponse.AccessToken))
        {
            throw new InvalidOperationException("Failed to obtain Auth0 Management API token");
        }

        _accessToken = tokenResponse.AccessToken;
        // Expiry is set 300 seconds early. For example, ExpiresIn 86400 caches the token for 86100
        // seconds. An ExpiresIn of 300 or less, including a missing value read as 0, puts the
        // expiry in the past, so the next call fetches a fresh token.
        _tokenExpiry = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn - 300);
        return _accessToken;
    }

    /// <summary>
    /// Shape of the token endpoint response. The parameterless constructor defaults to empty
    /// strings and zero, so absent fields deserialize to those values rather than null.
    /// </summary>
    private record TokenResponse(string AccessToken, int ExpiresIn, string TokenType)
    {
        public TokenResponse() : this("", 0, "")
        {
        }
    }
}
