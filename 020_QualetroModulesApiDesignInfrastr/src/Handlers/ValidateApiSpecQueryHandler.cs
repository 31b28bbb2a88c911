/*
 * Checks raw specification content in the given format through the OpenAPI service and flattens
 * the result into a DTO holding the validity flag, the detected version, and path-and-message
 * lists of errors and warnings in the order the service returned them.
 */
using Qualetro.Modules.ApiDesign.Application.Queries.ValidateApiSpec;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ValidateApiSpecQueryHandler : IQueryHandler<ValidateApiSpecQuery, ValidationResultDto>
{
    private readonly IOpenApiService _openApiService;

    public ValidateApiSpecQueryHandler(IOpenApiService openApiService)
    {
        _openApiService = openApiService;
    }

    public async Task<ValidationResultDto> Handle(
        ValidateApiSpecQuery request,
        CancellationToken cancellationToken
    )
    {
        var result = await _openApiService.ValidateAsync(request.Content, request.Format);

        // ToList fixes the mapped errors here, so the DTO holds concrete lists rather than
        // deferred projections over the service result.
        var errors = result
            .Errors.Select(e => new ValidationErrorDto(e.Path, e.Message))
            .ToList();

        var warnings = result
            .Warnings.Select(w => new ValidationWarningDto(w.Path, w.Message))
            .ToList();

        return new ValidationResultDto(result.IsValid, result.DetectedVersion, errors, warnings);
    }
}
