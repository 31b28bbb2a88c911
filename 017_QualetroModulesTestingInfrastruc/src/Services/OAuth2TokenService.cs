/*
 * Two records: ResolvedAuth pairs an AuthConfig with a source string, and OAuth2TokenResult holds
 * an access token plus four optional fields.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public record ResolvedAuth(AuthConfig Config, string Source);

public record OAuth2TokenResult(
    string AccessToken,
    string? RefreshToken,
    int? ExpiresIn,
    string? Scope,
    string? TokenType);
