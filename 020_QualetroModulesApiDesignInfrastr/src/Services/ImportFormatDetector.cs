using System.IO;
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Result of auto-detecting the import format from file content.
/// </summary>
public record ImportFormatDetectionResult(
    DetectedImportFormat Format,
    string? FormatVersion,
    SpecificationFormat? SpecFormat);

/// <summary>
/// Auto-detects the import format of known API format files (OpenAPI, Postman, Insomnia) from their content.
/// </summary>
public class ImportFormatDetector : IImportFormatDetector
{
    private static readonly ImportFormatDetectionResult UnknownResult =
        new(DetectedImportFormat.Unknown, null, null);

    /// <summary>
    /// Detects the import format from file content.
    /// </summary>
    /// <param name="content">The raw file content (JSON or YAML).</param>
    /// <returns>The detection result with format and version information.</returns>
    public ImportFormatDetectionResult Detect(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return UnknownResult;

        // The string is not blank here, so trimmed has at least one character and indexing [0]
        // cannot fail.
        var trimmed = content.TrimStart();

        // JSON starts with { or [
        if (trimmed[0] == '{' || trimmed[0] == '[')
            return DetectFromJson(trimmed);

        // Otherwise treat as YAML
        return DetectFromYaml(trimmed);
    }

    private static ImportFormatDetectionResult DetectFromJson(string content)
    {
        try
        {
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;

            // A top-level array parses as JSON but can hold none of the supported formats.
            if (root.ValueKind != JsonValueKind.Object)
                return UnknownResult;

            // OpenAPI 3.x: has "openapi" property
            if (root.TryGetProperty("openapi", out var openapiVersion))
            {
                // GetString throws InvalidOperationException when the value is not a string or
                // null, for example openapi: 3, and this is not caught below.
                var version = openapiVersion.GetString();
                return new ImportFormatDetectionResult(
                    DetectedImportFormat.OpenApi, version, SpecificationFormat.Json);
            }

            // Swagger 2.0: has "swagger" property
            if (root.TryGetProperty("swagger", out var swaggerVersion))
            {
                var version = swaggerVersion.GetString();
                return new ImportFormatDetectionResult(
                    DetectedImportFormat.OpenApi, version, SpecificationFormat.Json);
            }

            // Postman Collection: has "info" object containing "schema" with getpostman.com
            if (root.TryGetProperty("info", out var info) && info.ValueKind == JsonValueKind.Object)
            {
                if (info.TryGetProperty("schema", out var schema))
                {
                    var schemaUrl = schema.GetString();
                    if (schemaUrl != null && schemaUrl.Contains("getpostman.com", StringComparison.OrdinalIgnoreCase))
                    {
                        var version = ExtractPostmanVersion(schemaUrl);
                        return new ImportFormatDetectionResult(
                            DetectedImportFormat.PostmanCollection, version, SpecificationFormat.Postman);
                    }
                }

                // Also check for _postman_id as alternative Postman indicator
                if (info.TryGetProperty("_postman_id", out _))
                {
                    return new ImportFormatDetectionResult(
                        DetectedImportFormat.PostmanCollection, null, SpecificationFormat.Postman);
                }
            }

            // Insomnia: has "_type": "export"
            if (root.TryGetProperty("_type", out var typeProp) &&
                typeProp.GetString() == "export")
            {
                if (root.TryGetProperty("__export_format", out var exportFormat))
                {
                    // GetInt32 throws FormatException for non-integer numbers such as 4.5, and the
                    // catch below handles only JsonException.
                    var formatStr = exportFormat.ValueKind == JsonValueKind.Number
                        ? exportFormat.GetInt32().ToString()
                        : exportFormat.GetString();

                    // The value is compared as text so that both the number 4 and the string "4"
                    // match; any other export format version gives Unknown.
                    if (formatStr == "4")
                    {
                        return new ImportFormatDetectionResult(
                            DetectedImportFormat.InsomniaExport, "4", SpecificationFormat.Insomnia);
                    }
                }
            }

            return UnknownResult;
        }
        catch (JsonException)
        {
            return UnknownResult;
        }
    }

    private static ImportFormatDetectionResult DetectFromYaml(string content)
    {
        // Scan the first 20 non-empty, non-comment lines for OpenAPI/Swagger indicators
        // We avoid full YAML parsing to keep this lightweight and fast
        using var lines = new StringReader(content);
        var lineCount = 0;
        const int maxLines = 20;

        string? line;
        // Only non-empty, non-comment lines count towards the limit of 20, so a long comment
        // header does not prevent detection.
        while ((line = lines.ReadLine()) != null && lineCount < maxLines)
        {
            var trimmedLine = line.TrimStart();

            // Skip comments and empty lines
            if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine[0] == '#')
                continue;

            lineCount++;

            // Look for openapi: or swagger: at the beginning of a line (top-level key)
            if (trimmedLine.StartsWith("openapi:", StringComparison.OrdinalIgnoreCase))
            {
                var version = ExtractYamlValue(trimmedLine, "openapi:");
                return new ImportFormatDetectionResult(
                    DetectedImportFormat.OpenApi, version, SpecificationFormat.Yaml);
            }

            if (trimmedLine.StartsWith("swagger:", StringComparison.OrdinalIgnoreCase))
            {
                var version = ExtractYamlValue(trimmedLine, "swagger:");
                return new ImportFormatDetectionResult(
                    DetectedImportFormat.OpenApi, version, SpecificationFormat.Yaml);
            }
        }

        return UnknownResult;
    }

    /// <summary>
    /// Extracts the Postman collection version from the schema URL.
    /// e.g., "https://schema.getpostman.com/json/collection/v2.1.0/collection.json" -> "v2.1.0"
    /// </summary>
    private static string? ExtractPostmanVersion(string schemaUrl)
    {
        // Pattern: .../collection/v2.1.0/collection.json
        const string vPrefix = "/v";
        // Only the first "/v" in the URL counts; an earlier path segment starting with "v" would
        // be returned in place of the version.
        var vIndex = schemaUrl.IndexOf(vPrefix, StringComparison.Ordinal);
        if (vIndex < 0) return null;

        // Start is placed on the "v", so the version keeps its prefix, e.g. "/v2.1.0/" gives
        // "v2.1.0".
        var start = vIndex + 1; // skip the "/"
        var end = schemaUrl.IndexOf('/', start);
        // Without a following slash the rest of the URL is taken, so ".../v2" gives "v2".
        if (end <= start) return schemaUrl[start..];

        return schemaUrl[start..end];
    }

    /// <summary>
    /// Extracts the value after a YAML key prefix, removing quotes if present.
    /// e.g., "openapi: \"3.0.3\"" -> "3.0.3"
    /// </summary>
    private static string? ExtractYamlValue(string line, string prefix)
    {
        // Whitespace is trimmed before quotes, so "openapi: '3.0.3'" gives 3.0.3, and a line
        // holding only the key gives null.
        var value = line[prefix.Length..].Trim().Trim('\'', '"');
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
