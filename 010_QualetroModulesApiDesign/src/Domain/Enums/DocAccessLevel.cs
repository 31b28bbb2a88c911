/*
 * Documentation access levels, TeamOnly through Public, serialized to JSON by name.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<DocAccessLevel>))]
public enum DocAccessLevel
{
    TeamOnly,
    Authenticated,
    Public,
}
