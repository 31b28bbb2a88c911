namespace Qualetro.Modules.Identity.Domain.ValueObjects;

/// <summary>
/// Marketing attribution captured at signup from the standard UTM query parameters; each part is
/// optional.
/// </summary>
public sealed record UtmAttribution(
    string? Source = null,
    string? Medium = null,
    string? Campaign = null,
    string? Term = null,
    string? Content = null);
