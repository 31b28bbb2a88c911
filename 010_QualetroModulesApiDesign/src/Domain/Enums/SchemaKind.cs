/*
 * Structural schema kinds, including Composition, serialized to JSON by member name.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<SchemaKind>))]
public enum SchemaKind
{
    Object,
    Primitive,
    Array,
    Composition,
}
