/*
 * Four security scheme types, Http, ApiKey, OAuth2 and OpenIdConnect, serialized by name.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<SecuritySchemeType>))]
public enum SecuritySchemeType
{
    Http,
    ApiKey,
    OAuth2,
    OpenIdConnect,
}
