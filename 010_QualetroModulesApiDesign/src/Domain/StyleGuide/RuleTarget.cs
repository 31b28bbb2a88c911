/*
 * Spec elements a style guide rule can target, Specification down to Response; serialized by name.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<RuleTarget>))]
public enum RuleTarget
{
    Specification,
    Endpoint,
    Schema,
    Parameter,
    Response,
}
