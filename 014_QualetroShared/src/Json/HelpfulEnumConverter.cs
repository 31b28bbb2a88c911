using System.Text.Json;
using System.Text.Json.Serialization;

namespace Qualetro.Shared.Json;

/// <summary>
/// Creates camelCase <see cref="HelpfulEnumConverter{TEnum}"/> instances, one per enum
/// type, without the caller having to spell out the generic type argument.
/// </summary>
/// <remarks>
/// This is what keeps "emit an enum property as a documented JSON string" a one-line
/// opt-in rather than a hand-rolled converter per enum. Because enums are non-generic,
/// <c>System.Text.Json</c> consults this factory per property:
/// <c>[JsonConverter(typeof(HelpfulEnumConverterFactory))]</c> on an enum property makes
/// that one property a camelCased string everywhere that shape is serialized, while
/// leaving every other enum property on the same record untouched, so neither the shared
/// <c>JsonSerializerOptions</c> nor any call site changes.
/// </remarks>
public sealed class HelpfulEnumConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// Built once and reused: this factory is stateless (it only captures the
    /// <see cref="JsonNamingPolicy.CamelCase"/> policy it is constructed with, and
    /// rejects integer values), so every call shares this one instance.
    /// </summary>
    private static readonly JsonStringEnumConverter StockConverter = new(JsonNamingPolicy.CamelCase, false);

    /// <inheritdoc />
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    /// <inheritdoc />
    /// <remarks>
    /// Delegates the per-member spelling map to the converter a stock
    /// <see cref="JsonStringEnumConverter"/> creates for the enum type, and wraps it in a
    /// <see cref="HelpfulEnumConverter{TEnum}"/>.
    /// </remarks>
    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // The inner converter is built against the caller's options, so the stock converter's
        // camelCase spelling and its rejection of integer values apply to every enum type.
        var inner = StockConverter.CreateConverter(typeToConvert, options);
        // The stock converter's output for an enum type is a JsonConverter<TEnum>, which is the
        // constructor argument this reflective instantiation needs.
        return (JsonConverter)Activator.CreateInstance(
            typeof(HelpfulEnumConverter<>).MakeGenericType(typeToConvert),
            inner)!;
    }
}

/// <summary>
/// Reads a string enum value with a friendly 400 naming the offending value and the
/// allowed values, while delegating all conversion to the converter built by
/// <see cref="JsonStringEnumConverter"/> so its camelCase spelling stays authoritative.
/// </summary>
/// <remarks>
/// Any <c>JsonException</c> the inner converter throws while reading is caught and
/// rethrown as <see cref="InvalidEnumValueJsonException"/>, carrying the offending raw
/// value and the camelCase allowed-values text. Writing is delegated unchanged.
/// </remarks>
/// <typeparam name="TEnum">The enum type this converter handles.</typeparam>
public sealed class HelpfulEnumConverter<TEnum> : JsonConverter<TEnum>
    where TEnum : struct, Enum
{
    private readonly JsonConverter<TEnum> _inner;
    private readonly string _allowedValues;

    /// <param name="inner">The delegate converter built by the framework from the host options.</param>
    public HelpfulEnumConverter(JsonConverter<TEnum> inner)
    {
        _inner = inner;
        // The allowed-values text is computed once per converter instance, not on every failed
        // read. Names go through the same camelCase policy as the inner converter, so the message
        // lists spellings the reader will actually accept.
        _allowedValues = string.Join(", ", Enum.GetNames<TEnum>().Select(name => JsonNamingPolicy.CamelCase.ConvertName(name)));
    }

    /// <inheritdoc />
    public override TEnum Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Capture a string token for the message before the delegate reads it; any other
        // token type has no raw value to report.
        string? rawValue = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;

        // Only JsonException is translated. Any other exception type from the inner converter
        // propagates unchanged.
        try
        {
            return _inner.Read(ref reader, typeToConvert, options);
        }
        catch (JsonException ex)
        {
            // The original failure is kept as the inner exception, so its position and path
            // details remain available alongside the friendlier message.
            throw new InvalidEnumValueJsonException(
                typeof(TEnum).Name,
                rawValue,
                _allowedValues,
                ex);
        }
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options) =>
        _inner.Write(writer, value, options);
}

/// <summary>
/// A <see cref="JsonException"/> for an unparseable enum member, with a message naming
/// the offending value and the allowed values.
/// </summary>
/// <remarks>
/// The message is built once and handed to the base constructor. The enum type name, raw
/// offending value and allowed values are also kept as properties for programmatic
/// inspection.
/// </remarks>
public sealed class InvalidEnumValueJsonException : JsonException
{
    /// <summary>
    /// A null raw value means the token was not a string, for example a number or an object. In
    /// that case the message omits the quoted value rather than printing empty quotes.
    /// </summary>
    private static string BuildMessage(string? rawValue, string allowedValues) =>
        rawValue is null
            ? $"Invalid value. Allowed values: {allowedValues}."
            : $"Invalid value '{rawValue}'. Allowed values: {allowedValues}.";

    /// <param name="enumTypeName">The enum type name for programmatic consumers.</param>
    /// <param name="rawValue">The offending string, or <c>null</c> for a non-string token.</param>
    /// <param name="allowedValues">Comma-separated camelCase member names.</param>
    /// <param name="innerException">The inner deserialization failure.</param>
    public InvalidEnumValueJsonException(
        string enumTypeName,
        string? rawValue,
        string allowedValues,
        Exception innerException)
        : base(BuildMessage(rawValue, allowedValues), innerException)
    {
        EnumTypeName = enumTypeName;
        RawValue = rawValue;
        AllowedValues = allowedValues;
    }

    /// <summary>The enum type name.</summary>
    public string EnumTypeName { get; }

    /// <summary>The offending string value, or <c>null</c> when the token was not a string.</summary>
    public string? RawValue { get; }

    /// <summary>Comma-separated camelCase allowed values.</summary>
    public string AllowedValues { get; }
}
