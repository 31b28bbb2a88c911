/*
 * Six schema data types, String through Object, serialized to JSON by name.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<SchemaType>))]
public enum SchemaType
{
    String,
    Integer,
    Number,
    Boolean,
    Array,
    Object,
}
