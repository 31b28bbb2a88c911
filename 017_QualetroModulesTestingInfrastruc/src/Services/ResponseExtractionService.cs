/*
 * Turns a list of extraction rules into a case-insensitive map from variable name to string,
 * reading each value from the JSON body through JsonPathNavigator, from a response header, or from
 * the status code. Rules that yield no value are left out of the map, and when two rules share a
 * name (ignoring case) the later one that yields a value wins. A body that is not valid JSON
 * yields no value instead of throwing.
 */
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class ResponseExtractionService : IResponseExtractionService
{
    public Dictionary<string, string> ExtractValues(IEnumerable<ResponseExtraction> extractions, int statusCode, Dictionary<string, string> headers, string body)
    {
        var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var extraction in extractions)
        {
            var value = ExtractSingle(extraction, statusCode, headers, body);
            // A null result (header absent, path not found, unknown source) does not overwrite a
            // value an earlier rule stored under the same name.
            if (value != null)
                results[extraction.VariableName] = value;
        }

        return results;
    }

    private static string? ExtractSingle(ResponseExtraction extraction, int statusCode, Dictionary<string, string> headers, string body)
    {
        return extraction.Source switch
        {
            ExtractionSource.Body => ExtractJsonPath(body, extraction.JsonPath),
            ExtractionSource.Header => GetHeaderValue(headers, extraction.HeaderName),
            ExtractionSource.StatusCode => statusCode.ToString(),
            _ => null
        };
    }

    private static string? GetHeaderValue(Dictionary<string, string> headers, string? headerName)
    {
        foreach (var (key, value) in headers)
        {
            // The headers dictionary's own comparer is not relied on; the scan ignores case and
            // returns the first matching key.
            if (string.Equals(key, headerName, StringComparison.OrdinalIgnoreCase))
                return value;
        }
        return null;
    }

    private static string? ExtractJsonPath(string body, string? path)
    {
        if (string.IsNullOrEmpty(body))
            return null;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var element = JsonPathNavigator.Navigate(doc.RootElement, path);
            return element.HasValue ? JsonPathNavigator.ToStringValue(element.Value) : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
