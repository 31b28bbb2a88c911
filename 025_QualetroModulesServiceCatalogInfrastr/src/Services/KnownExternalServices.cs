using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Services;

/// <summary>
/// The curated list of widely used external APIs offered when an external service is added; its
/// key is the CatalogKey of an external service made from it.
/// </summary>
public static class KnownExternalServices
{
    /// <summary>
    /// The keys are stored as CatalogKey. Renaming one means Find no longer returns an entry for
    /// services that still carry the old key.
    /// </summary>
    public static IReadOnlyList<KnownExternalServiceEntryDto> All { get; } =
    [
        new("stripe", "Stripe", "https://api.stripe.com", "https://stripe.com/favicon.ico", "Payments, billing and subscriptions.", "https://docs.stripe.com/api"),
        new("twilio", "Twilio", "https://api.twilio.com", "https://www.twilio.com/favicon.ico", "SMS, voice and messaging.", "https://www.twilio.com/docs/usage/api"),
        new("sendgrid", "SendGrid", "https://api.sendgrid.com", "https://sendgrid.com/favicon.ico", "Transactional and marketing e-mail.", "https://www.twilio.com/docs/sendgrid/api-reference"),
        new("github", "GitHub", "https://api.github.com", "https://github.com/favicon.ico", "Repositories, issues and pull requests.", "https://docs.github.com/rest"),
        new("slack", "Slack", "https://slack.com/api", "https://slack.com/favicon.ico", "Messages and workspace integrations.", "https://api.slack.com/web"),
        new("openai", "OpenAI", "https://api.openai.com", "https://openai.com/favicon.ico", "Language and image models.", "https://platform.openai.com/docs/api-reference"),
        new("google-maps", "Google Maps", "https://maps.googleapis.com", "https://www.google.com/favicon.ico", "Maps, geocoding and places.", "https://developers.google.com/maps/documentation"),
        new("auth0", "Auth0", "https://{tenant}.auth0.com", "https://auth0.com/favicon.ico", "Authentication and user management.", "https://auth0.com/docs/api"),
    ];

    /// <summary>
    /// The lookup is case-insensitive, so "Stripe" and "STRIPE" both find the stripe entry. An
    /// unknown key gives null.
    /// </summary>
    public static KnownExternalServiceEntryDto? Find(string catalogKey) =>
        All.FirstOrDefault(e => string.Equals(e.Key, catalogKey, StringComparison.OrdinalIgnoreCase));
}
