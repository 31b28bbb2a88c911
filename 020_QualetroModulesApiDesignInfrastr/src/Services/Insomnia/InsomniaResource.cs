using System.Text.Json;
using System.Text.Json.Serialization;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;

/// <summary>
/// One entry of an Insomnia v4 export's resources: a workspace, environment, request_group or
/// request, linked to its parent by ParentId.
/// </summary>
public class InsomniaResource
{
    /// <summary>
    /// Other resources point at this value through their ParentId, so it has to stay unique within
    /// one export.
    /// </summary>
    [JsonPropertyName("_id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("_type")]
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Left out of the written JSON when null, like every optional field marked this way in these
    /// classes.
    /// </summary>
    [JsonPropertyName("parentId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; set; }

    [JsonPropertyName("method")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Method { get; set; }

    [JsonPropertyName("url")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Url { get; set; }

    [JsonPropertyName("parameters")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<InsomniaQueryParam>? Parameters { get; set; }

    [JsonPropertyName("headers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<InsomniaHeader>? Headers { get; set; }

    [JsonPropertyName("body")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InsomniaBody? Body { get; set; }

    [JsonPropertyName("authentication")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InsomniaAuth? Authentication { get; set; }

    /// <summary>
    /// Environment variables; on import a non-string value is kept as its JSON text.
    /// </summary>
    [JsonPropertyName("data")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(InsomniaDataConverter))]
    public Dictionary<string, string>? Data { get; set; }
}

public class InsomniaQueryParam
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>
    /// Reads as false when the export leaves the key out.
    /// </summary>
    [JsonPropertyName("disabled")]
    public bool Disabled { get; set; }

    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; set; }
}

public class InsomniaHeader
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("disabled")]
    public bool Disabled { get; set; }

    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; set; }
}

public class InsomniaBody
{
    /// <summary>
    /// Written even when null, unlike Text and Params, so a serialized body always carries a
    /// mimeType key.
    /// </summary>
    [JsonPropertyName("mimeType")]
    public string? MimeType { get; set; }

    [JsonPropertyName("text")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Text { get; set; }

    /// <summary>
    /// Form fields of multipart and url-encoded bodies.
    /// </summary>
    [JsonPropertyName("params")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<InsomniaBodyParam>? Params { get; set; }
}

public class InsomniaBodyParam
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>
    /// "file" for file fields; absent for text.
    /// </summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("disabled")]
    public bool Disabled { get; set; }
}

public class InsomniaAuth
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("disabled")]
    public bool Disabled { get; set; }
}

/// <summary>
/// Reads an environment's data object whose values may be strings, numbers or nested objects.
/// </summary>
internal sealed class InsomniaDataConverter : JsonConverter<Dictionary<string, string>>
{
    public override Dictionary<string, string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null gives a null dictionary, not an empty one.
        if (reader.TokenType == JsonTokenType.Null) return null;
        // ParseValue consumes the whole value, nested objects included, so the reader ends on the
        // value's last token as the converter contract requires.
        using var document = JsonDocument.ParseValue(ref reader);
        // A data value that is not an object, such as an array, reads as null instead of failing
        // the import.
        if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
        // Strings are unwrapped and everything else keeps its raw JSON text: {"port": 8080,
        // "host": "x"} gives port → "8080", host → "x". A data object that repeats a key makes
        // ToDictionary throw.
        return document.RootElement.EnumerateObject().ToDictionary(
            p => p.Name,
            p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? string.Empty : p.Value.GetRawText());
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, string> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Every value is written back as a JSON string, so a number read as 8080 is written as
        // "8080".
        foreach (var (key, item) in value)
            writer.WriteString(key, item);
        writer.WriteEndObject();
    }
}
