/*
 * Obtains OAuth 2.0 tokens by posting form-encoded requests to a configured token endpoint, either
 * for an initial grant or for a refresh. RequestTokenAsync builds grant-specific parameters
 * through BuildTokenRequestParameters. RefreshTokenAsync builds refresh_token parameters itself
 * and swaps in the refresh URL. Both then go through SendTokenRequestAsync, which adds client
 * authentication, sends the POST and turns the reply into an OAuth2TokenResult. Connection
 * failures, timeouts, non-success statuses and malformed JSON all surface as ValidationException
 * with distinct codes. When the server returns error and error_description fields, they are folded
 * into the exception message.
 */
using Microsoft.Extensions.Configuration;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Shared.Exceptions;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// OAuth 2.0 token request and refresh implementation using HttpClient.
/// </summary>
public class OAuth2TokenService : IOAuth2TokenService
{
  /// <summary>
  /// Clients are created from this factory on each request under the name "OAuth2", so the service
  /// itself holds no HttpClient.
  /// </summary>
  private readonly IHttpClientFactory _httpClientFactory;

  /// <summary>JSON serialization options for token responses.</summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNameCaseInsensitive = true
  };

  /// <summary>Initializes the OAuth 2.0 token service with the specified HTTP client factory.</summary>
  public OAuth2TokenService(IHttpClientFactory httpClientFactory)
  {
    _httpClientFactory = httpClientFactory;
  }

  /// <summary>Exchanges an authorization code for an access token at the token endpoint.</summary>
  public async Task<OAuth2TokenResult> RequestTokenAsync(
      OAuth2AuthConfig config,
      string? authorizationCode,
      CancellationToken ct)
  {
    // Checked here rather than in SendTokenRequestAsync because the refresh path picks its own URL
    // first; whitespace-only URLs are rejected too.
    if (string.IsNullOrWhiteSpace(config.TokenUrl))
      throw new ValidationException("Token URL is required.", "TOKEN_URL_REQUIRED");

    // Grant-specific validation happens while the parameters are built, so a missing code,
    // callback URL or credential throws before any network call.
    var parameters = BuildTokenRequestParameters(config, authorizationCode);
    return await SendTokenRequestAsync(config, parameters, ct);
  }

  /// <summary>Refreshes an expired OAuth 2.0 access token using the refresh token grant type.</summary>
  public async Task<OAuth2TokenResult> RefreshTokenAsync(
      OAuth2AuthConfig config,
      string refreshToken,
      CancellationToken ct)
  {
    // A dedicated refresh endpoint wins when set; otherwise the regular token URL is reused, and
    // the check below applies to whichever one was picked.
    var tokenUrl = !string.IsNullOrWhiteSpace(config.RefreshTokenUrl)
        ? config.RefreshTokenUrl
        : config.TokenUrl;

    if (string.IsNullOrWhiteSpace(tokenUrl))
      throw new ValidationException("Token URL is required.", "TOKEN_URL_REQUIRED");

    var parameters = new Dictionary<string, string>
    {
      ["grant_type"] = "refresh_token",
      ["refresh_token"] = refreshToken
    };

    // Scope is the only optional standard field forwarded on refresh; Audience is not added here,
    // unlike in the initial request.
    if (!string.IsNullOrEmpty(config.Scope))
      parameters["scope"] = config.Scope;

    // Add custom refresh parameters
    if (config.CustomRefreshParameters is not null)
    {
      // Custom entries are written last, so a key such as grant_type or scope replaces the value
      // set above; empty keys are skipped.
      foreach (var (key, value) in config.CustomRefreshParameters)
      {
        if (!string.IsNullOrEmpty(key))
          parameters[key] = value;
      }
    }

    // Create a config with the refresh URL for the request
    var refreshConfig = config with
    {
      TokenUrl = tokenUrl
    };
    
    // The with-copy carries the chosen URL into SendTokenRequestAsync, which posts to TokenUrl,
    // and the caller's config keeps its original value.
    return await SendTokenRequestAsync(refreshConfig, parameters, ct);
  }

  private static Dictionary<string, string> BuildTokenRequestParameters(
      OAuth2AuthConfig config,
      string? authorizationCode)
  {
    // Each supported grant starts its own dictionary, and AuthorizationCode and
    // AuthorizationCodePkce send the same fields here. Any other enum value throws
    // UNSUPPORTED_GRANT_TYPE. The ?? throw expressions reject null values but let empty strings
    // through.
    var parameters = config.GrantType switch
    {
      Domain.Enums.OAuth2GrantType.ClientCredentials => new Dictionary<string, string>
      {
        ["grant_type"] = "client_credentials"
      },
      Domain.Enums.OAuth2GrantType.AuthorizationCode or Domain.Enums.OAuth2GrantType.AuthorizationCodePkce =>
          new Dictionary<string, string>
          {
            ["grant_type"] = "authorization_code",
            ["code"] = authorizationCode ?? throw new ValidationException(
                "Authorization code is required for this grant type.", "AUTH_CODE_REQUIRED"),
            ["redirect_uri"] = config.CallbackUrl ?? throw new ValidationException(
                "Callback URL is required for Authorization Code flow.", "CALLBACK_URL_REQUIRED")
          },
      Domain.Enums.OAuth2GrantType.Password => new Dictionary<string, string>
      {
        ["grant_type"] = "password",
        ["username"] = config.ResourceOwnerUsername ?? throw new ValidationException(
            "Username is required for Password grant type.", "USERNAME_REQUIRED"),
        ["password"] = config.ResourceOwnerPassword ?? throw new ValidationException(
            "Password is required for Password grant type.", "PASSWORD_REQUIRED")
      },
      _ => throw new ValidationException($"Unsupported grant type: {config.GrantType}", "UNSUPPORTED_GRANT_TYPE")
    };

    // Add optional parameters
    if (!string.IsNullOrEmpty(config.Scope))
      parameters["scope"] = config.Scope;

    if (!string.IsNullOrEmpty(config.Audience))
      parameters["audience"] = config.Audience;

    // Add custom token parameters
    if (config.CustomTokenParameters is not null)
    {
      // As in the refresh path, custom parameters are applied after scope and audience, so they
      // can replace those or the grant fields.
      foreach (var (key, value) in config.CustomTokenParameters)
      {
        if (!string.IsNullOrEmpty(key))
          parameters[key] = value;
      }
    }

    return parameters;
  }

  private async Task<OAuth2TokenResult> SendTokenRequestAsync(
      OAuth2AuthConfig config,
      Dictionary<string, string> parameters,
      CancellationToken ct)
  {
    var httpClient = _httpClientFactory.CreateClient("OAuth2");
    var request = new HttpRequestMessage(HttpMethod.Post, config.TokenUrl);

    // Client authentication
    if (config.ClientAuth == Domain.Enums.OAuth2ClientAuth.BasicHeader)
    {
      // The Basic scheme joins ClientId and ClientSecret with a colon, encodes the result as
      // UTF-8, then as Base64; for example, id "a" and secret "b" give "a:b", which becomes
      // "YTpi".
      var credentials = Convert.ToBase64String(
          System.Text.Encoding.UTF8.GetBytes($"{config.ClientId}:{config.ClientSecret}"));
      request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
    }
    else
    {
      // Any other ClientAuth value puts the credentials in the form body instead; these writes
      // come after the custom parameters, so they override any client_id or client_secret supplied
      // there.
      parameters["client_id"] = config.ClientId;
      parameters["client_secret"] = config.ClientSecret;
    }

    // The body is encoded as application/x-www-form-urlencoded only once every key is final.
    request.Content = new FormUrlEncodedContent(parameters);

    HttpResponseMessage response;
    try
    {
      // Only connection failures and timeouts are translated below; a timeout surfaces as a
      // TaskCanceledException wrapping a TimeoutException, while other cancellations propagate
      // unchanged.
      response = await httpClient.SendAsync(request, ct);
    }
    catch (HttpRequestException ex)
    {
      throw new ValidationException($"Failed to connect to token endpoint: {ex.Message}", "TOKEN_REQUEST_FAILED");
    }
    catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
    {
      throw new ValidationException("Token request timed out.", "TOKEN_REQUEST_TIMEOUT");
    }

    // The body is read before the status is checked so that, on failure, it can still be searched
    // for an OAuth error payload.
    var responseBody = await response.Content.ReadAsStringAsync(ct);

    if (!response.IsSuccessStatusCode)
    {
      // Try to parse OAuth 2.0 error response
      var errorMessage = TryParseErrorResponse(responseBody);
      // Falls back to the numeric status, such as "Token request failed with status 401", when the
      // body lacks an error field or is not JSON.
      throw new ValidationException(
          errorMessage ?? $"Token request failed with status {(int)response.StatusCode}",
          "TOKEN_REQUEST_ERROR");
    }

    return ParseTokenResponse(responseBody);
  }

  /// <summary>Parses a JSON token response string into an OAuth2TokenResult.</summary>
  private static OAuth2TokenResult ParseTokenResponse(string responseBody)
  {
    try
    {
      using var doc = JsonDocument.Parse(responseBody);
      var root = doc.RootElement;

      // GetProperty throws KeyNotFoundException when access_token is absent, which is caught
      // below; a JSON null value yields null and reaches the explicit throw.
      var accessToken = root.GetProperty("access_token").GetString()
          ?? throw new ValidationException("Token response missing access_token.", "INVALID_TOKEN_RESPONSE");

      var refreshToken = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
      // expires_in is kept only when it is a JSON number, so a string such as "3600" becomes null
      // instead of failing.
      var expiresIn = root.TryGetProperty("expires_in", out var ei) && ei.ValueKind == JsonValueKind.Number
          ? ei.GetInt32()
          : (int?)null;
      var scope = root.TryGetProperty("scope", out var sc) ? sc.GetString() : null;
      var tokenType = root.TryGetProperty("token_type", out var tt) ? tt.GetString() : null;

      return new OAuth2TokenResult(accessToken, refreshToken, expiresIn, scope, tokenType);
    }
    catch (JsonException)
    {
      throw new ValidationException("Failed to parse token response from the authorization server.", "INVALID_TOKEN_RESPONSE");
    }
    catch (KeyNotFoundException)
    {
      throw new ValidationException("Token response missing required fields.", "INVALID_TOKEN_RESPONSE");
    }
  }

  /// <summary>Attempts to parse an OAuth 2.0 error response from the token endpoint.</summary>
  private static string? TryParseErrorResponse(string responseBody)
  {
    try
    {
      using var doc = JsonDocument.Parse(responseBody);
      var root = doc.RootElement;
      // A body such as {"error":"invalid_grant","error_description":"expired"} gives
      // "invalid_grant: expired"; without an error field the method returns null.
      var error = root.TryGetProperty("error", out var e) ? e.GetString() : null;
      var description = root.TryGetProperty("error_description", out var d) ? d.GetString() : null;
      if (error is null)
        return null;
      return description is not null ? $"{error}: {description}" : error;
    }
    catch
    {
      // Any parse failure, including a non-JSON or non-object body, just yields null, so the
      // caller still reports the status failure.
      return null;
    }
  }
}
