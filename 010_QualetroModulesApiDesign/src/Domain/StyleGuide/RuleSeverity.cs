/*
 * Rule severities in rising order, Off being the zero default.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<RuleSeverity>))]
public enum RuleSeverity
{
    Off,
    Info,
    Warning,
    Error,
}
