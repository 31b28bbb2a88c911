// Stand-in for the Auth0 Management API (not reachable here), at the HTTP boundary: the primary
// handler of Identity's Auth0ManagementService client. It answers the calls that service makes for
// a local installation: client-credentials tokens (POST /oauth/token, checked against the
// configured client id and secret), user app_metadata updates (PATCH /api/v2/users/{id}, merged
// into an in-memory user record that is returned) and session revocation
// (DELETE /api/v2/users/{id}/sessions) and enterprise connections (POST /api/v2/connections, PATCH
// /api/v2/connections/{id} and its /clients, DELETE /api/v2/connections/{id}), kept in memory; no
// one signs in through them here. API calls without an issued bearer token get 401. A password-change
// request (POST /dbconnections/change_password) sends no mail here: the address is kept in
// PasswordChangeRequests and answered as sent.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Qualetro.Stubs.Auth0;

/// <summary>Local Auth0 Management API for the identity module's HTTP client.</summary>
public class LocalAuth0ManagementHandler : HttpMessageHandler
{
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly ConcurrentDictionary<string, byte> _tokens = new();
    private readonly ConcurrentDictionary<string, JsonObject> _users = new();
    private readonly ConcurrentDictionary<string, JsonObject> _connections = new();

    /// <summary>The addresses a password-change mail was asked for, in order.</summary>
    public ConcurrentQueue<string> PasswordChangeRequests { get; } = new();

    public LocalAuth0ManagementHandler(string clientId, string clientSecret)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        if (request.Method == HttpMethod.Post && path == "/oauth/token")
        {
            var body = await ReadJsonAsync(request, cancellationToken);
            if ((string?)body?["grant_type"] != "client_credentials"
                || (string?)body?["client_id"] != _clientId
                || (string?)body?["client_secret"] != _clientSecret)
                return Json(HttpStatusCode.Unauthorized, new JsonObject { ["error"] = "access_denied" });
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens[token] = 0;
            return Json(HttpStatusCode.OK, new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 86400 });
        }

        if (request.Method == HttpMethod.Post && path == "/dbconnections/change_password")
        {
            var body = await ReadJsonAsync(request, cancellationToken);
            if (string.IsNullOrWhiteSpace((string?)body?["client_id"]) || string.IsNullOrWhiteSpace((string?)body?["email"]))
                return Json(HttpStatusCode.BadRequest, new JsonObject { ["error"] = "bad.request" });
            PasswordChangeRequests.Enqueue((string)body!["email"]!);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("We've just sent you an email to reset your password.") };
        }

        // Any issued token passes for every endpoint and never expires, whatever expires_in says;
        // Auth0 also checks the token's scopes and its expiry.
        if (path.StartsWith("/api/v2/", StringComparison.Ordinal)
            && (request.Headers.Authorization is not { Scheme: "Bearer" } auth || auth.Parameter is null || !_tokens.ContainsKey(auth.Parameter)))
            return Json(HttpStatusCode.Unauthorized, new JsonObject { ["error"] = "invalid_token" });

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments is ["api", "v2", "connections", ..])
        {
            if (segments.Length == 3 && request.Method == HttpMethod.Post)
            {
                var connection = (await ReadJsonAsync(request, cancellationToken)) as JsonObject ?? new JsonObject();
                if (string.IsNullOrWhiteSpace((string?)connection["name"]) || _connections.Values.Any(c => (string?)c["name"] == (string?)connection["name"]))
                    return Json(HttpStatusCode.Conflict, new JsonObject { ["error"] = "connection_exists" });
                connection["id"] = "con_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                _connections[(string)connection["id"]!] = connection;
                return Json(HttpStatusCode.Created, connection.DeepClone());
            }
            var id = segments.Length > 3 ? Uri.UnescapeDataString(segments[3]) : "";
            if (!_connections.TryGetValue(id, out var existing))
                return Json(HttpStatusCode.NotFound, new JsonObject { ["error"] = "inexistent_connection" });
            if (request.Method == HttpMethod.Delete && segments.Length == 4)
                return _connections.TryRemove(id, out _) ? new HttpResponseMessage(HttpStatusCode.Accepted) : new HttpResponseMessage(HttpStatusCode.NotFound);
            if (request.Method == HttpMethod.Patch)
            {
                var patch = await ReadJsonAsync(request, cancellationToken);
                lock (existing)
                {
                    if (segments.Length == 5 && segments[4] == "clients")
                    {
                        var clients = ((existing["enabled_clients"] as JsonArray) ?? []).Select(c => (string?)c).ToHashSet();
                        foreach (var change in (patch as JsonArray) ?? [])
                            if ((bool?)change?["status"] == true) clients.Add((string?)change["client_id"]); else clients.Remove((string?)change?["client_id"]);
                        existing["enabled_clients"] = new JsonArray(clients.Select(c => (JsonNode?)c).ToArray());
                    }
                    else if (segments.Length == 4 && patch is JsonObject changes)
                        foreach (var (key, value) in changes) existing[key] = value?.DeepClone();
                    return Json(HttpStatusCode.OK, existing.DeepClone());
                }
            }
        }
        if (segments is ["api", "v2", "users", var escapedId, ..])
        {
            var userId = Uri.UnescapeDataString(escapedId);
            // Nothing is revoked in this stub, which only answers 204; Auth0 ends the user's
            // sessions.
            if (segments.Length == 5 && segments[4] == "sessions" && request.Method == HttpMethod.Delete)
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            if (segments.Length == 4 && request.Method == HttpMethod.Patch)
            {
                var patch = await ReadJsonAsync(request, cancellationToken);
                // An unknown user id is created here; Auth0 answers 404 for a user that does not
                // exist.
                var user = _users.GetOrAdd(userId, id => new JsonObject { ["user_id"] = id, ["app_metadata"] = new JsonObject() });
                lock (user)
                {
                    var metadata = (JsonObject)user["app_metadata"]!;
                    if (patch?["app_metadata"] is JsonObject changes)
                        foreach (var (key, value) in changes)
                            metadata[key] = value?.DeepClone();
                    return Json(HttpStatusCode.OK, user.DeepClone());
                }
            }
        }

        return Json(HttpStatusCode.NotImplemented, new JsonObject
        {
            ["error"] = "not_implemented",
            ["message"] = $"{request.Method} {path} has no local counterpart in Direct Mode."
        });
    }

    private static async Task<JsonNode?> ReadJsonAsync(HttpRequestMessage request, CancellationToken ct) =>
        request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));

    private static HttpResponseMessage Json(HttpStatusCode status, JsonNode body) =>
        new(status) { Content = JsonContent.Create(body, options: JsonSerializerOptions.Web) };
}
