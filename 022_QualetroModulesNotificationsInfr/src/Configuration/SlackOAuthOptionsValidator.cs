using Microsoft.Extensions.Options;
using Qualetro.Modules.Notifications.Contracts;

namespace Qualetro.Modules.Notifications.Infrastructure.Configuration;

/// <summary>
/// Checks the "SlackOAuth" settings at host start. Leaving the client id, client secret and
/// redirect URI all empty is valid (the OAuth flow is then off and callers fall back to a pasted
/// webhook URL); setting only some of them, or a value that is not an absolute http(s) URL, fails.
/// </summary>
public sealed class SlackOAuthOptionsValidator : IValidateOptions<SlackOAuthOptions>
{
    public ValidateOptionsResult Validate(string? name, SlackOAuthOptions options)
    {
        var set = new[] { options.ClientId, options.ClientSecret, options.RedirectUri }
            .Count(v => !string.IsNullOrWhiteSpace(v));
        if (set == 0)
            return ValidateOptionsResult.Success;

        var failures = new List<string>();
        if (set < 3)
            failures.Add("SlackOAuth: ClientId, ClientSecret and RedirectUri must be set together.");
        if (!string.IsNullOrWhiteSpace(options.RedirectUri) && !IsHttpUrl(options.RedirectUri))
            failures.Add("SlackOAuth:RedirectUri must be an absolute http(s) URL.");
        if (!IsHttpUrl(options.AuthorizeUrl))
            failures.Add("SlackOAuth:AuthorizeUrl must be an absolute http(s) URL.");
        if (!IsHttpUrl(options.TokenUrl))
            failures.Add("SlackOAuth:TokenUrl must be an absolute http(s) URL.");
        if (string.IsNullOrWhiteSpace(options.Scopes))
            failures.Add("SlackOAuth:Scopes must not be empty.");

        return failures.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(failures);
    }

    private static bool IsHttpUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
}
