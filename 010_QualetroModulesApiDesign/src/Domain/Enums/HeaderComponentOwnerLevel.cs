/*
 * Levels that can own a header component: organization, project or specification; serialized by
 * name.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<HeaderComponentOwnerLevel>))]
public enum HeaderComponentOwnerLevel
{
    Organization,
    Project,
    Specification,
}
