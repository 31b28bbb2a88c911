namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

using System.Text.Json.Serialization;

/// <summary>
/// Casing dialects a naming-convention rule can be configured against.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<NamingConvention>))]
public enum NamingConvention
{
    /// <summary>
    /// Casing styles a naming rule can enforce, serialized by name.
    /// </summary>
    KebabCase,
    CamelCase,
    PascalCase,
    Lowercase,
}
