/*
 * Builds a preview of variables to import without using a database context. It checks that the raw
 * content is not blank, picks a parser by the requested format, runs secret detection over the
 * parsed list, and returns each parsed variable together with the detected secrets.
 */
using MediatR;
using Qualetro.Modules.Projects.Application.Queries.PreviewImportVariables;
using Qualetro.Modules.Projects.Application.Services;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class PreviewImportVariablesQueryHandler
    : IQueryHandler<PreviewImportVariablesQuery, ImportPreviewResult>
{
    private readonly IVariableImportService _importService;

    public PreviewImportVariablesQueryHandler(IVariableImportService importService)
    {
        _importService = importService;
    }

    public Task<ImportPreviewResult> Handle(
        PreviewImportVariablesQuery request, CancellationToken cancellationToken)
    {
        // Blank or whitespace-only content is rejected before format dispatch, so neither parser
        // is called with it.
        if (string.IsNullOrWhiteSpace(request.Content))
            throw new ValidationException("Import content is empty.", "IMPORT_EMPTY");

        // Only Env and Json are handled; any other format value throws a validation error instead
        // of returning an empty list.
        IReadOnlyList<ParsedVariable> parsedVariables = request.Format switch
        {
            ExportFormat.Env => _importService.ParseEnv(request.Content),
            ExportFormat.Json => _importService.ParseJson(request.Content),
            _ => throw new ValidationException(
                $"Unsupported import format: {request.Format}", "INVALID_IMPORT_FORMAT")
        };

        // Detection runs over the whole parsed list, and its result is returned separately from
        // each variable's own IsSecret flag.
        var detectedSecrets = _importService.DetectSecrets(parsedVariables);

        var previewVariables = parsedVariables.Select(v => new ImportPreviewVariable(
            v.Key, v.Value, v.IsSecret, v.Description)).ToList();

        // All the work above is synchronous, so the result is wrapped in an already-completed
        // task.
        return Task.FromResult(new ImportPreviewResult(previewVariables, detectedSecrets));
    }
}
