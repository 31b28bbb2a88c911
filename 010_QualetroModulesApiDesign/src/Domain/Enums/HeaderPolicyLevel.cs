/*
 * Organization, project or specification level of a header policy, serialized by name.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<HeaderPolicyLevel>))]
public enum HeaderPolicyLevel
{
    Organization,
    Project,
    Specification,
}
