/*
 * Models the top-level JSON object of an Insomnia export for System.Text.Json, mapping its
 * underscore-prefixed keys onto ordinary C# properties.
 */
using System.Text.Json.Serialization;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;

public class InsomniaExport
{
    [JsonPropertyName("_type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("__export_format")]
    public int ExportFormat { get; set; }

    /// <summary>
    /// Null date and source are left out when writing rather than emitted as null.
    /// </summary>
    [JsonPropertyName("__export_date")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExportDate { get; set; }

    [JsonPropertyName("__export_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExportSource { get; set; }

    /// <summary>
    /// Starts empty, so an export without resources still yields a usable list.
    /// </summary>
    [JsonPropertyName("resources")]
    public List<InsomniaResource> Resources { get; set; } = new();
}
