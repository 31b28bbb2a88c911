using Qualetro.Modules.ApiDesign.Application.Queries.ValidateSpecImport;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Reads pasted content the way ImportApiSpec would (format detection, conversions, parsing) and
/// reports what an import would create, without touching a project or the database.
/// </summary>
public class ValidateSpecImportQueryHandler : IQueryHandler<ValidateSpecImportQuery, ImportResultDto>
{
    private readonly IImportFormatDetector _formatDetector;
    private readonly IOpenApiService _openApiService;
    private readonly IOpenApiVersionConverter _versionConverter;
    private readonly IPostmanImportService _postmanImporter;
    private readonly IInsomniaImportService _insomniaImporter;

    public ValidateSpecImportQueryHandler(
        IImportFormatDetector formatDetector,
        IOpenApiService openApiService,
        IOpenApiVersionConverter versionConverter,
        IPostmanImportService postmanImporter,
        IInsomniaImportService insomniaImporter)
    {
        _formatDetector = formatDetector;
        _openApiService = openApiService;
        _versionConverter = versionConverter;
        _postmanImporter = postmanImporter;
        _insomniaImporter = insomniaImporter;
    }

    public async Task<ImportResultDto> Handle(ValidateSpecImportQuery request, CancellationToken cancellationToken)
    {
        var prepared = await SpecImportPreparation.PrepareAsync(
            request.Content,
            request.Format,
            request.ConvertToOpenApi31,
            request.ShortenSchemaNames,
            _formatDetector,
            _openApiService,
            _versionConverter,
            _postmanImporter,
            _insomniaImporter);

        // The query has no folder option, so no folder count is reported.
        return SpecImportPreparation.ToResult(prepared, createFoldersFromTags: false);
    }
}
