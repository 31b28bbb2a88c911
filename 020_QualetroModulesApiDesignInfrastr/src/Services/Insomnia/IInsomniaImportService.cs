/*
 * Parses Insomnia export JSON synchronously into the OpenApiParseResult type that OpenAPI parsing
 * also returns.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;

public interface IInsomniaImportService
{
    OpenApiParseResult Parse(string insomniaJson);
}
