/*
 * Converts OpenAPI JSON text into an Insomnia export string, given a workspace name and version.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;

public interface IInsomniaExportService
{
    Task<string> ConvertFromOpenApiAsync(string openApiJsonContent, string workspaceName, string version);
}
