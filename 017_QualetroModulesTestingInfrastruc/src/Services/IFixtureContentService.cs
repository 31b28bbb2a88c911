using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Normalizes fixture content between JSON and CSV formats and counts entries.
/// CSV content is stored parsed as a <c>[{col: val, …}, …]</c> JSON array (canonical form);
/// emission back to CSV (RFC 4180, quoted) happens on read via
/// <c>FixtureEntriesService.GetEntriesAsync</c>.
/// </summary>
public interface IFixtureContentService
{
    /// <summary>
    /// Validates that <paramref name="contentRaw"/> is parseable per <paramref name="format"/>
    /// and returns a JSON-array string suitable for persistence.
    /// For CSV the normalized form is <c>[{col: val, …}, …]</c>; quoting, headers,
    /// and escape semantics are validated by running <c>ParseCsv</c>.
    /// Throws <see cref="ArgumentException"/> on malformed input.
    /// </summary>
    string NormalizeToJson(string contentRaw, FixtureFormat format);

    /// <summary>Returns <c>JsonArray.Count</c> for a parsed fixture (JSON or CSV).</summary>
    int CountEntries(string contentJson);
}
