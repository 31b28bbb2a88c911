/*
 * Import formats the content detector can report; Unknown covers everything else.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public enum DetectedImportFormat
{
    OpenApi,
    PostmanCollection,
    InsomniaExport,
    Unknown
}
