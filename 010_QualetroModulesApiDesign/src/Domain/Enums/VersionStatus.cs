/*
 * Spec version states Draft, Review, Published and Deprecated, serialized to JSON by name.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<VersionStatus>))]
public enum VersionStatus
{
    Draft,
    Review,
    Published,
    Deprecated,
}
