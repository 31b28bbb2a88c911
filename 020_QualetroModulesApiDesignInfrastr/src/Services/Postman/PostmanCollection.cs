using System.Text.Json.Serialization;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;

/// <summary>
/// Postman Collection v2.1 document, written by PostmanService and read by PostmanImportService.
/// </summary>
public class PostmanCollection
{
    /// <summary>
    /// Null when a read collection has no info object.
    /// </summary>
    [JsonPropertyName("info")]
    public PostmanInfo? Info { get; set; }

    /// <summary>
    /// Defaults to an empty list, so a collection without "item" reads as having no requests.
    /// </summary>
    [JsonPropertyName("item")]
    public List<PostmanItem> Item { get; set; } = new();

    [JsonPropertyName("variable")]
    public List<PostmanVariable>? Variable { get; set; }

    [JsonPropertyName("auth")]
    public PostmanAuth? Auth { get; set; }
}

public class PostmanInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    /// <summary>
    /// The collection format marker Postman checks when importing.
    /// </summary>
    [JsonPropertyName("schema")]
    public string Schema { get; set; } = "https://schema.getpostman.com/json/collection/v2.1.0/collection.json";
}

/// <summary>
/// A request (Request set) or a folder (Item set).
/// </summary>
public class PostmanItem
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Nested folders can go to any depth through this list.
    /// </summary>
    [JsonPropertyName("item")]
    public List<PostmanItem>? Item { get; set; }

    [JsonPropertyName("request")]
    public PostmanRequest? Request { get; set; }

    [JsonPropertyName("response")]
    public List<PostmanResponse>? Response { get; set; }
}

public class PostmanRequest
{
    /// <summary>
    /// A request without a method reads as GET.
    /// </summary>
    [JsonPropertyName("method")]
    public string Method { get; set; } = "GET";

    /// <summary>
    /// Read through PostmanUrlConverter on import (a string or an object).
    /// </summary>
    [JsonPropertyName("url")]
    public PostmanUrl Url { get; set; } = new();

    [JsonPropertyName("header")]
    public List<PostmanHeader>? Header { get; set; }

    [JsonPropertyName("body")]
    public PostmanBody? Body { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("auth")]
    public PostmanAuth? Auth { get; set; }
}

public class PostmanUrl
{
    [JsonPropertyName("raw")]
    public string Raw { get; set; } = string.Empty;

    [JsonPropertyName("host")]
    public List<string>? Host { get; set; }

    [JsonPropertyName("path")]
    public List<string>? Path { get; set; }

    [JsonPropertyName("variable")]
    public List<PostmanPathVariable>? Variable { get; set; }

    [JsonPropertyName("query")]
    public List<PostmanQueryParam>? Query { get; set; }
}

public class PostmanPathVariable
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

public class PostmanQueryParam
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("disabled")]
    public bool Disabled { get; set; }
}

public class PostmanHeader
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Unlike query and form values, a header value defaults to the empty string rather than null.
    /// </summary>
    [JsonPropertyName("value")]
    public string Value { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("disabled")]
    public bool Disabled { get; set; }
}

public class PostmanBody
{
    /// <summary>
    /// raw, formdata or urlencoded.
    /// </summary>
    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("raw")]
    public string? Raw { get; set; }

    [JsonPropertyName("options")]
    public PostmanBodyOptions? Options { get; set; }

    [JsonPropertyName("formdata")]
    public List<PostmanFormDataItem>? FormData { get; set; }

    [JsonPropertyName("urlencoded")]
    public List<PostmanUrlEncodedItem>? UrlEncoded { get; set; }
}

public class PostmanBodyOptions
{
    [JsonPropertyName("raw")]
    public PostmanRawOptions? Raw { get; set; }
}

public class PostmanRawOptions
{
    [JsonPropertyName("language")]
    public string? Language { get; set; }
}

public class PostmanFormDataItem
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>
    /// text or file.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "text";

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

public class PostmanUrlEncodedItem
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

public class PostmanResponse
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Reads as 0 when the response example has no code.
    /// </summary>
    [JsonPropertyName("code")]
    public int Code { get; set; }

    /// <summary>
    /// Postman's own key, read and written under this exact name including the leading underscore.
    /// </summary>
    [JsonPropertyName("_postman_previewlanguage")]
    public string? PreviewLanguage { get; set; }

    [JsonPropertyName("header")]
    public List<PostmanHeader>? Header { get; set; }

    /// <summary>
    /// The example response body as plain text, not as parsed JSON.
    /// </summary>
    [JsonPropertyName("body")]
    public string? Body { get; set; }
}

public class PostmanVariable
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

/// <summary>
/// Collection- or request-level auth; only the apikey attributes are read.
/// </summary>
public class PostmanAuth
{
    /// <summary>
    /// An auth object without a type reads as "noauth".
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "noauth";

    /// <summary>
    /// A list of key/value attributes rather than an object, matching the v2.1 layout.
    /// </summary>
    [JsonPropertyName("apikey")]
    public List<PostmanAuthAttribute>? ApiKey { get; set; }
}

public class PostmanAuthAttribute
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }
}
