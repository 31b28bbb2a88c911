/*
 * Parses Postman collection JSON synchronously into an OpenApiParseResult, like the Insomnia
 * importer.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;

public interface IPostmanImportService
{
    OpenApiParseResult Parse(string postmanJson);
}
