/*
 * Seven HTTP methods for an endpoint, written to JSON as names such as Get.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<HttpMethodType>))]
public enum HttpMethodType
{
    Get,
    Post,
    Put,
    Patch,
    Delete,
    Head,
    Options,
}
