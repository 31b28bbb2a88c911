/*
 * Five style guide rule categories, Naming through Structural, serialized to JSON by name.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<RuleCategory>))]
public enum RuleCategory
{
    Naming,
    Completeness,
    BestPractice,
    Security,
    Structural,
}
