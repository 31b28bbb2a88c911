/*
 * Ways an API version is carried: URL path, header, query parameter or content negotiation.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum VersioningStrategyType
{
    UrlPath,
    Header,
    QueryParam,
    ContentNegotiation,
}
