using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Domain.Models;

/// <summary>
/// Settings for generating one fake value: the locale of the data and how timestamps are
/// rendered. The defaults match a new mock server (English, ISO 8601, UTC).
/// </summary>
public record FakerSettings(
    string Locale = "en",
    TimeFormat TimeFormat = TimeFormat.Iso8601,
    string TimeZone = "UTC");
