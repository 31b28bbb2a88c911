/*
 * Carries the parts of an incoming request plus locale, time format and time zone settings, which
 * default to en, ISO 8601 and UTC.
 */
namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public record RequestContext(
    string Method,
    string Path,
    Dictionary<string, string> PathParameters,
    Dictionary<string, string> QueryParameters,
    Dictionary<string, string> Headers,
    string Body,
    string FakerLocale = "en",
    Domain.Enums.TimeFormat TimeFormat = Domain.Enums.TimeFormat.Iso8601,
    string TimeZone = "UTC"
);
