/*
 * Header origins: inherited, local override, local only, or excluded; serialized by name.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<HeaderOrigin>))]
public enum HeaderOrigin
{
    Inherited,
    LocalOverride,
    LocalOnly,
    Excluded,
}
