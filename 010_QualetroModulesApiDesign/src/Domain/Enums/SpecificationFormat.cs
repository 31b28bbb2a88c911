/*
 * Four specification formats numbered 1 to 4, so a default zero value matches no member.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<SpecificationFormat>))]
public enum SpecificationFormat
{
    Yaml = 1,
    Json = 2,
    Postman = 3,
    Insomnia = 4,
}
