// Stand-in for Slack's OAuth v2 endpoints (not reachable here), at the HTTP boundary: the primary
// handler of Notifications' "SlackOAuth" client. GET /oauth/v2/authorize is the user's consent to
// install the app in the local workspace: for the configured client id it issues a one-time code
// and redirects to the redirect URI with that code and the state it was given. POST
// /api/oauth.v2.access exchanges such a code, with the configured client id and secret and the same
// redirect URI, for an incoming webhook of the workspace's channel; anything else answers ok=false
// with Slack's error code, as Slack does with HTTP 200. The webhook URL it hands out is on a host
// that resolves nowhere (hooks.slack.test): nothing is posted to Slack from here.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Web;

namespace Qualetro.Stubs.Slack;

/// <summary>Local Slack OAuth for the notifications module's HTTP client.</summary>
public class LocalSlackOAuthHandler : HttpMessageHandler
{
    public const string TeamName = "Local workspace";
    public const string ChannelName = "#local";

    private readonly string _clientId;
    private readonly string _clientSecret;
    /// <summary>Issued codes and the redirect URI each was issued for.</summary>
    private readonly ConcurrentDictionary<string, string> _codes = new();

    public LocalSlackOAuthHandler(string clientId, string clientSecret)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        if (request.Method == HttpMethod.Get && path == "/oauth/v2/authorize")
        {
            var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
            if (query["client_id"] != _clientId || !Uri.TryCreate(query["redirect_uri"], UriKind.Absolute, out var redirect))
                return new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("invalid_client_id or redirect_uri") };
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _codes[code] = redirect.ToString();
            var response = new HttpResponseMessage(HttpStatusCode.Found);
            response.Headers.Location = new Uri(redirect + (redirect.Query.Length > 0 ? "&" : "?")
                + "code=" + code + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
            return response;
        }

        if (request.Method == HttpMethod.Post && path == "/api/oauth.v2.access")
        {
            var form = HttpUtility.ParseQueryString(request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
            if (form["client_id"] != _clientId || form["client_secret"] != _clientSecret)
                return Answer(new JsonObject { ["ok"] = false, ["error"] = "invalid_client_id" });
            if (form["code"] is not { } code || !_codes.TryRemove(code, out var redirectUri))
                return Answer(new JsonObject { ["ok"] = false, ["error"] = "invalid_code" });
            if (!Uri.TryCreate(form["redirect_uri"], UriKind.Absolute, out var given) || given.ToString() != redirectUri)
                return Answer(new JsonObject { ["ok"] = false, ["error"] = "bad_redirect_uri" });
            return Answer(new JsonObject
            {
                ["ok"] = true,
                ["incoming_webhook"] = new JsonObject
                {
                    ["channel"] = ChannelName,
                    ["url"] = "https://hooks.slack.test/services/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
                },
                ["team"] = new JsonObject { ["name"] = TeamName },
            });
        }

        return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent($"{request.Method} {path} has no local counterpart.") };
    }

    private static HttpResponseMessage Answer(JsonObject body) =>
        new(HttpStatusCode.OK) { Content = JsonContent.Create(body) };
}
