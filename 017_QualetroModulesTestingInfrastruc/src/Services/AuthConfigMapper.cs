/*
 * Turns a loosely typed auth-settings request into one concrete auth configuration value object,
 * picking the variant from the request's type tag. MapToAuthConfig chooses the variant and copies
 * fields across. Each enum-like string goes through one of the Parse helpers, which compare text
 * without regard to case and fill in a default when the field is absent. Any tag or enum text that
 * is not recognised raises a ValidationException carrying a machine-readable code, so callers see
 * bad input as a validation error.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Maps <see cref="SetAuthConfigRequest"/> DTOs to strongly-typed <see cref="AuthConfig"/> value objects.
/// </summary>
public static class AuthConfigMapper
{
    /// <summary>
    /// The type tag is matched exactly, with case kept: "Basic" or a null Type falls to the last
    /// arm and throws INVALID_AUTH_TYPE. Credential strings that a variant cannot work without are
    /// replaced by "" when missing, while optional ones stay null. Protocol settings get fixed
    /// fallbacks, such as a "Bearer" prefix, apiKey placement "header", OAuth2 AutoRefresh true and
    /// AWS region "us-east-1". Several request fields serve more than one variant: Nonce, Timestamp
    /// and Realm feed OAuth1, Digest and Hawk, and Algorithm is read by both the JWT and Digest
    /// arms.
    /// </summary>
    public static AuthConfig MapToAuthConfig(SetAuthConfigRequest req) => req.Type switch
    {
        "none"      => new NoneAuthConfig(),
        "basic"     => new BasicAuthConfig { Username = req.Username ?? "", Password = req.Password ?? "" },
        "bearer"    => new BearerAuthConfig { Token = req.Token ?? "" },
        "apiKey"    => new ApiKeyAuthConfig { KeyName = req.KeyName ?? "", KeyValue = req.KeyValue ?? "", In = req.In ?? "header" },
        "oauth2"    => new OAuth2AuthConfig
        {
            GrantType = ParseGrantType(req.GrantType),
            TokenUrl = req.TokenUrl ?? "",
            AuthUrl = req.AuthUrl,
            CallbackUrl = req.CallbackUrl,
            ClientId = req.ClientId ?? "",
            ClientSecret = req.ClientSecret ?? "",
            Scope = req.Scope,
            Audience = req.Audience,
            State = req.State,
            UsePkce = req.UsePkce ?? false,
            HeaderPrefix = req.HeaderPrefix ?? "Bearer",
            ClientAuth = ParseClientAuth(req.ClientAuth),
            AutoRefresh = req.AutoRefresh ?? true,
            ResourceOwnerUsername = req.ResourceOwnerUsername,
            ResourceOwnerPassword = req.ResourceOwnerPassword,
            RefreshTokenUrl = req.RefreshTokenUrl,
            CustomTokenParameters = req.CustomTokenParameters,
            CustomAuthParameters = req.CustomAuthParameters,
            CustomRefreshParameters = req.CustomRefreshParameters,
        },
        "jwt"       => new JwtAuthConfig
        {
            Algorithm = ParseJwtAlgorithm(req.Algorithm),
            Secret = req.Secret,
            SecretBase64Encoded = req.SecretBase64Encoded ?? false,
            PrivateKey = req.PrivateKey,
            PayloadJson = req.PayloadJson ?? "{}",
            CustomHeadersJson = req.CustomHeadersJson,
            HeaderPrefix = req.HeaderPrefix ?? "Bearer",
            AddTo = req.AddTo ?? "header",
        },
        "awsSigv4"  => new AwsSigV4AuthConfig
        {
            AccessKey = req.AwsAccessKey ?? "",
            SecretKey = req.AwsSecretKey ?? "",
            SessionToken = req.AwsSessionToken,
            Region = req.AwsRegion ?? "us-east-1",
            Service = req.AwsService ?? "execute-api",
        },
        "oauth1"    => new OAuth1AuthConfig
        {
            SignatureMethod = ParseOAuth1SignatureMethod(req.SignatureMethod),
            ConsumerKey = req.ConsumerKey ?? "",
            ConsumerSecret = req.ConsumerSecret ?? "",
            AccessToken = req.AccessToken ?? "",
            TokenSecret = req.TokenSecret ?? "",
            AddDataTo = req.AddDataTo ?? "header",
            CallbackUrl = req.CallbackUrl,
            Verifier = req.Verifier,
            Timestamp = req.Timestamp,
            Nonce = req.Nonce,
            Version = req.Version ?? "1.0",
            Realm = req.Realm,
            IncludeBodyHash = req.IncludeBodyHash ?? false,
            AddEmptyParamsToSignature = req.AddEmptyParamsToSignature ?? false,
        },
        "digest"    => new DigestAuthConfig
        {
            Username = req.Username ?? "",
            Password = req.Password ?? "",
            DisableRetry = req.DisableRetry ?? false,
            Realm = req.Realm,
            Nonce = req.Nonce,
            Algorithm = ParseDigestAlgorithm(req.Algorithm),
            Qop = req.Qop,
            NonceCount = req.NonceCount,
            ClientNonce = req.ClientNonce,
            Opaque = req.Opaque,
        },
        "hawk"      => new HawkAuthConfig
        {
            HawkAuthId = req.HawkAuthId ?? "",
            HawkAuthKey = req.HawkAuthKey ?? "",
            Algorithm = ParseHawkAlgorithm(req.HawkAlgorithm),
            User = req.User,
            Nonce = req.Nonce,
            Ext = req.Ext,
            App = req.App,
            Dlg = req.Dlg,
            Timestamp = req.Timestamp,
            IncludePayloadHash = req.IncludePayloadHash ?? false,
        },
        "ntlm"      => new NtlmAuthConfig
        {
            Username = req.Username ?? "",
            Password = req.Password ?? "",
            Domain = req.Domain,
            Workstation = req.Workstation,
        },
        _           => throw new ValidationException($"Unknown auth type: {req.Type}", "INVALID_AUTH_TYPE"),
    };

    /// <summary>
    /// The grant text is lowercased first, so both "Client_Credentials" and "CLIENTCREDENTIALS"
    /// become ClientCredentials. Only a null input gets the ClientCredentials default; an empty
    /// string matches no arm and throws INVALID_GRANT_TYPE.
    /// </summary>
    public static OAuth2GrantType ParseGrantType(string? grantType) => grantType?.ToLowerInvariant() switch
    {
        "clientcredentials" or "client_credentials" => OAuth2GrantType.ClientCredentials,
        "authorizationcode" or "authorization_code" => OAuth2GrantType.AuthorizationCode,
        "authorizationcodepkce" or "authorization_code_pkce" => OAuth2GrantType.AuthorizationCodePkce,
        "password" => OAuth2GrantType.Password,
        null => OAuth2GrantType.ClientCredentials,
        _ => throw new ValidationException($"Unknown OAuth2 grant type: {grantType}", "INVALID_GRANT_TYPE"),
    };

    /// <summary>
    /// Accepts "basic_header" or "basicheader" in any case, plus "body". When the value is absent
    /// it defaults to sending the client credentials in a basic header. Any other text, including
    /// "", throws INVALID_CLIENT_AUTH.
    /// </summary>
    public static OAuth2ClientAuth ParseClientAuth(string? clientAuth) =>
        clientAuth?.ToLowerInvariant() switch
        {
            "basicheader" or "basic_header" => OAuth2ClientAuth.BasicHeader,
            "body" => OAuth2ClientAuth.Body,
            null => OAuth2ClientAuth.BasicHeader,
            _ => throw new ValidationException($"Unknown OAuth2 client auth: {clientAuth}", "INVALID_CLIENT_AUTH"),
        };

    /// <summary>
    /// Unlike the other parsers this one uppercases its input, so "rs256" maps to RS256. A null
    /// algorithm gives HS256, and names not in the HS/RS 256, 384 and 512 list throw
    /// INVALID_JWT_ALGORITHM.
    /// </summary>
    public static JwtAlgorithm ParseJwtAlgorithm(string? algorithm) =>
        algorithm?.ToUpperInvariant() switch
        {
            "HS256" => JwtAlgorithm.HS256,
            "HS384" => JwtAlgorithm.HS384,
            "HS512" => JwtAlgorithm.HS512,
            "RS256" => JwtAlgorithm.RS256,
            "RS384" => JwtAlgorithm.RS384,
            "RS512" => JwtAlgorithm.RS512,
            null => JwtAlgorithm.HS256,
            _ => throw new ValidationException($"Unknown JWT algorithm: {algorithm}", "INVALID_JWT_ALGORITHM"),
        };

    /// <summary>
    /// Both hyphenated and joined spellings are accepted, so "HMAC-SHA256" and "hmacsha256" each
    /// map to HmacSha256. An absent value gives HmacSha1, and unknown text throws
    /// INVALID_SIGNATURE_METHOD.
    /// </summary>
    public static OAuth1SignatureMethod ParseOAuth1SignatureMethod(string? method) =>
        method?.ToLowerInvariant() switch
        {
            "hmac-sha1" or "hmacsha1" => OAuth1SignatureMethod.HmacSha1,
            "hmac-sha256" or "hmacsha256" => OAuth1SignatureMethod.HmacSha256,
            "rsa-sha1" or "rsasha1" => OAuth1SignatureMethod.RsaSha1,
            "plaintext" => OAuth1SignatureMethod.Plaintext,
            null => OAuth1SignatureMethod.HmacSha1,
            _ => throw new ValidationException($"Unknown OAuth 1.0 signature method: {method}", "INVALID_SIGNATURE_METHOD"),
        };

    /// <summary>
    /// For the session variants, "SHA-256-Sess" lowercases to "sha-256-sess" and maps to
    /// SHA256Sess, and "md5sess" maps to MD5Sess. A null input gives MD5, while an unrecognised
    /// name throws INVALID_DIGEST_ALGORITHM.
    /// </summary>
    public static DigestAlgorithm ParseDigestAlgorithm(string? algorithm) =>
        algorithm?.ToLowerInvariant() switch
        {
            "md5" => DigestAlgorithm.MD5,
            "md5-sess" or "md5sess" => DigestAlgorithm.MD5Sess,
            "sha-256" or "sha256" => DigestAlgorithm.SHA256,
            "sha-256-sess" or "sha256sess" => DigestAlgorithm.SHA256Sess,
            null => DigestAlgorithm.MD5,
            _ => throw new ValidationException($"Unknown digest algorithm: {algorithm}", "INVALID_DIGEST_ALGORITHM"),
        };

    /// <summary>
    /// Only SHA-256 and SHA-1 are recognised, each with or without the hyphen. A missing value
    /// defaults to Sha256, and anything else throws INVALID_HAWK_ALGORITHM.
    /// </summary>
    public static HawkAlgorithm ParseHawkAlgorithm(string? algorithm) =>
        algorithm?.ToLowerInvariant() switch
        {
            "sha256" or "sha-256" => HawkAlgorithm.Sha256,
            "sha1" or "sha-1" => HawkAlgorithm.Sha1,
            null => HawkAlgorithm.Sha256,
            _ => throw new ValidationException($"Unknown Hawk algorithm: {algorithm}", "INVALID_HAWK_ALGORITHM"),
        };
}
