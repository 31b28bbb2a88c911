namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

using System.Text.Json.Serialization;

/// <summary>
/// How a naming-convention rule's pattern is matched against an operator-input value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ConditionType>))]
public enum ConditionType
{
    /// <summary>
    /// Exists checks only for presence of the value.
    /// </summary>
    Regex,
    Contains,
    Equals,
    Exists,
}
