/*
 * Two OpenAPI versions with numeric values 30 and 31, each carrying an EnumMember name of V30 or
 * V31.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Runtime.Serialization;
using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<OpenApiVersion>))]
public enum OpenApiVersion
{
    [EnumMember(Value = "V30")]
    V3_0 = 30,

    [EnumMember(Value = "V31")]
    V3_1 = 31,
}
