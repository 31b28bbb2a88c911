/*
 * Reads a Postman request url, which may be a plain string, an object or null, into a PostmanUrl
 * when collections are imported. A string fills only Raw, and null gives an empty PostmanUrl. An
 * object is deserialized with its own case-insensitive options, any other token is rejected, and
 * writing is not supported.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;

/// <summary>
/// Handles the shapes a Postman url can take when importing collections.
/// </summary>
public sealed class PostmanUrlConverter : JsonConverter<PostmanUrl>
{
    /// <summary>
    /// The object form is read with these options instead of the caller's options, so property
    /// names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions ObjectOptions = new() { PropertyNameCaseInsensitive = true };

    public override PostmanUrl Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return new PostmanUrl { Raw = reader.GetString() ?? string.Empty };
            case JsonTokenType.StartObject:
                return JsonSerializer.Deserialize<PostmanUrl>(ref reader, ObjectOptions) ?? new PostmanUrl();
            case JsonTokenType.Null:
                return new PostmanUrl();
            default:
                throw new JsonException($"Unexpected token '{reader.TokenType}' for Postman request url.");
        }
    }

    /// <summary>
    /// Any serializer options that include this converter therefore fail when asked to write a
    /// PostmanUrl.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, PostmanUrl value, JsonSerializerOptions options)
        => throw new NotSupportedException("PostmanUrl is import-only and is never serialized.");
}
