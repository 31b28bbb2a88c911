using System.Security.Claims;
using System.Text.Json;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Identity.Application.Queries.ValidateApiKey;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Mcp.Cli.Hosting;

/// <summary>
/// The caller of a Direct Mode server: the API key in <c>QUALETRO_API_KEY</c>, resolved by
/// Identity's own <see cref="ValidateApiKeyQuery"/> to its user, organization and scopes. The
/// result becomes the signed-in principal that <c>ICurrentUserService</c> and the authorization
/// pipeline read (the same claims an API-key request carries: <c>api_key_auth</c>,
/// <c>user_id</c>, <c>organization_id</c>, <c>api_key_name</c>, <c>api_key_scopes</c>); the
/// role comes from the user's membership.
/// </summary>
public static class DirectModeCaller
{
    public const string ApiKeyVariable = "QUALETRO_API_KEY";

    /// <summary>
    /// Validates the key. Returns the principal, or null with the reason when the key is missing,
    /// unknown, revoked or expired, or cannot be checked.
    /// </summary>
    public static async Task<(ClaimsPrincipal? Principal, string? Error)> ResolveAsync(
        IServiceProvider services, string? apiKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return (null, $"{ApiKeyVariable} is not set. Create an API key for your organization and pass it in {ApiKeyVariable}.");

        ApiKeyValidationResult result;
        try
        {
            using var scope = services.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            result = await mediator.Send(new ValidateApiKeyQuery(apiKey), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (null, $"The API key could not be checked: {ex.Message}");
        }

        if (!result.IsValid || result.UserId is null || result.OrganizationId is null)
            return (null, $"The API key in {ApiKeyVariable} was refused: {result.ErrorMessage ?? "invalid API key."}");

        var claims = new List<Claim>
        {
            new("api_key_auth", "true"),
            new("user_id", result.UserId.Value.ToString()),
            new("organization_id", result.OrganizationId.Value.ToString()),
        };
        if (result.ApiKeyName is not null)
            claims.Add(new Claim("api_key_name", result.ApiKeyName));
        if (result.Scopes is { Count: > 0 })
            claims.Add(new Claim("api_key_scopes", JsonSerializer.Serialize(result.Scopes)));
        return (new ClaimsPrincipal(new ClaimsIdentity(claims, "ApiKey")), null);
    }

    /// <summary>
    /// Makes <paramref name="principal"/> the caller of everything the host runs from here on: the
    /// request context flows (AsyncLocal) into the server and the work it starts. The path marks
    /// the requests as MCP requests.
    /// </summary>
    public static void SignIn(IServiceProvider services, ClaimsPrincipal principal, string path = "/mcp")
    {
        var context = new DefaultHttpContext { User = principal };
        context.Request.Path = path;
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
    }
}
