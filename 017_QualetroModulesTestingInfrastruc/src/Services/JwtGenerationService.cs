/*
 * Builds a signed JWT string from a JwtAuthConfig. GenerateTokenAsync first picks signing
 * credentials by algorithm family: HMAC keys come from a UTF-8 or Base64 secret, and RSA keys come
 * from a PEM private key. It then turns the payload JSON into a claim dictionary and the optional
 * header JSON into extra header entries, and passes everything to JsonWebTokenHandler. Bad input
 * surfaces as a ValidationException carrying a code. All the work is synchronous, and the returned
 * Task wraps an already finished result.
 */
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class JwtGenerationService : IJwtGenerationService
{
    /// <summary>
    /// Shared static options, so each header parse reuses one instance instead of building a new
    /// one.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public Task<string> GenerateTokenAsync(JwtAuthConfig config)
    {
        // Credentials are built first, so an unsupported algorithm or a missing key fails before
        // any JSON is parsed.
        var credentials = CreateSigningCredentials(config);
        var payloadClaims = ParsePayloadClaims(config.PayloadJson);
        var customHeaders = ParseCustomHeaders(config.CustomHeadersJson);

        // The parsed payload dictionary becomes the token body as given, with nested objects and
        // arrays kept in their converted form.
        var descriptor = new SecurityTokenDescriptor
        {
            SigningCredentials = credentials,
            Claims = payloadClaims
        };

        // Add custom header claims if present
        if (customHeaders is not null)
        {
            // Later keys overwrite earlier ones. The header dictionary is only created once there
            // is a key, so an empty header object "{}" leaves AdditionalHeaderClaims null.
            foreach (var (key, value) in customHeaders)
            {
                descriptor.AdditionalHeaderClaims ??= new Dictionary<string, object>();
                descriptor.AdditionalHeaderClaims[key] = value;
            }
        }

        // Build the token with iat only if not already in payload
        if (!payloadClaims.ContainsKey("iat"))
            descriptor.IssuedAt = DateTime.UtcNow;

        // Turning off default times stops the handler from adding its own time claims. The only
        // time claims are then those in the payload, plus the IssuedAt set above when the payload
        // has no "iat".
        var handler = new JsonWebTokenHandler { SetDefaultTimesOnTokenCreation = false };
        var token = handler.CreateToken(descriptor);

        return Task.FromResult(token);
    }

    private static SigningCredentials CreateSigningCredentials(JwtAuthConfig config)
    {
        // HS* values go to HMAC and RS* values go to RSA. Any other enum value throws
        // INVALID_JWT_ALGORITHM.
        return config.Algorithm switch
        {
            JwtAlgorithm.HS256 or JwtAlgorithm.HS384 or JwtAlgorithm.HS512 =>
                CreateHmacCredentials(config),
            JwtAlgorithm.RS256 or JwtAlgorithm.RS384 or JwtAlgorithm.RS512 =>
                CreateRsaCredentials(config),
            _ => throw new ValidationException($"Unsupported JWT algorithm: {config.Algorithm}", "INVALID_JWT_ALGORITHM")
        };
    }

    private static SigningCredentials CreateHmacCredentials(JwtAuthConfig config)
    {
        // A null or empty secret is rejected before any decoding.
        if (string.IsNullOrEmpty(config.Secret))
            throw new ValidationException("Secret is required for HMAC algorithms.", "JWT_SECRET_REQUIRED");

        byte[] keyBytes;
        // The Base64 flag decides the key bytes. For example, "abc" taken as UTF-8 gives 3 key
        // bytes, while the same flag set to true would try to Base64-decode it.
        if (config.SecretBase64Encoded)
        {
            try
            {
                keyBytes = Convert.FromBase64String(config.Secret);
            }
            catch (FormatException)
            {
                // Turns the decoder's FormatException into a coded ValidationException.
                throw new ValidationException("Secret is not valid Base64.", "JWT_INVALID_BASE64_SECRET");
            }
        }
        else
        {
            keyBytes = System.Text.Encoding.UTF8.GetBytes(config.Secret);
        }

        var securityKey = new SymmetricSecurityKey(keyBytes);
        // The default arm cannot be reached from CreateSigningCredentials, which only routes HS
        // values here.
        var algorithm = config.Algorithm switch
        {
            JwtAlgorithm.HS256 => SecurityAlgorithms.HmacSha256,
            JwtAlgorithm.HS384 => SecurityAlgorithms.HmacSha384,
            JwtAlgorithm.HS512 => SecurityAlgorithms.HmacSha512,
            _ => throw new InvalidOperationException()
        };

        return new SigningCredentials(securityKey, algorithm);
    }

    private static SigningCredentials CreateRsaCredentials(JwtAuthConfig config)
    {
        if (string.IsNullOrEmpty(config.PrivateKey))
            throw new ValidationException("Private key is required for RSA algorithms.", "JWT_PRIVATE_KEY_REQUIRED");

        var rsa = System.Security.Cryptography.RSA.Create();
        try
        {
            // PEM text is parsed here. Cryptographic or argument errors become
            // JWT_INVALID_PRIVATE_KEY with the underlying message attached.
            rsa.ImportFromPem(config.PrivateKey.AsSpan());
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            throw new ValidationException($"Invalid RSA private key: {ex.Message}", "JWT_INVALID_PRIVATE_KEY");
        }

        var securityKey = new RsaSecurityKey(rsa);
        var algorithm = config.Algorithm switch
        {
            JwtAlgorithm.RS256 => SecurityAlgorithms.RsaSha256,
            JwtAlgorithm.RS384 => SecurityAlgorithms.RsaSha384,
            JwtAlgorithm.RS512 => SecurityAlgorithms.RsaSha512,
            _ => throw new InvalidOperationException()
        };

        return new SigningCredentials(securityKey, algorithm);
    }

    /// <summary>
    /// Blank input yields no claims, so the token carries only the "iat" added later. The root is
    /// expected to be a JSON object, and a repeated property name keeps its last value.
    /// </summary>
    private static Dictionary<string, object> ParsePayloadClaims(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
            return new Dictionary<string, object>();

        try
        {
            var doc = JsonDocument.Parse(payloadJson);
            var claims = new Dictionary<string, object>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                claims[prop.Name] = ConvertJsonElement(prop.Value);
            }
            return claims;
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ValidationException($"Invalid JWT payload JSON: {ex.Message}", "JWT_INVALID_PAYLOAD");
        }
    }

    /// <summary>
    /// Integers that fit in a long stay long (1700000000), and other numbers become double (1.5).
    /// Arrays and objects are converted recursively. JSON null falls to the default arm and becomes
    /// the string "null".
    /// </summary>
    private static object ConvertJsonElement(System.Text.Json.JsonElement element) => element.ValueKind switch
    {
        System.Text.Json.JsonValueKind.String => element.GetString()!,
        System.Text.Json.JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
        System.Text.Json.JsonValueKind.True => true,
        System.Text.Json.JsonValueKind.False => false,
        System.Text.Json.JsonValueKind.Array => element.EnumerateArray().Select(ConvertJsonElement).ToList(),
        System.Text.Json.JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => ConvertJsonElement(p.Value)),
        _ => element.GetRawText()
    };

    /// <summary>
    /// Blank input means no extra headers. Because the target is object, each value arrives as a
    /// System.Text.Json JsonElement rather than a CLR primitive.
    /// </summary>
    private static Dictionary<string, object>? ParseCustomHeaders(string customHeadersJson)
    {
        if (string.IsNullOrWhiteSpace(customHeadersJson))
            return null;

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, object>>(customHeadersJson, JsonOptions);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ValidationException($"Invalid custom JWT headers JSON: {ex.Message}", "JWT_INVALID_CUSTOM_HEADERS");
        }
    }
}
