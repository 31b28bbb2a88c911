/*
 * Converts OpenAPI JSON into a Postman collection string named by collectionName and version.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;

public interface IPostmanService
{
    Task<string> ConvertFromOpenApiAsync(string openApiJsonContent, string collectionName, string version);
}
