/*
 * Header policy scope kinds All, Range or Exact; JSON uses names.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<HeaderPolicyScopeType>))]
public enum HeaderPolicyScopeType
{
    All,
    Range,
    Exact,
}
