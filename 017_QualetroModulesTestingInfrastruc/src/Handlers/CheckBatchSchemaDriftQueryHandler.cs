/*
 * Answers a batch schema drift query for an API specification named by its public id. The public
 * id is first resolved to an internal spec id through the ApiDesign module. Drift is then computed
 * for that id by the drift service.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Testing.Application.Queries.CheckBatchSchemaDrift;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CheckBatchSchemaDriftQueryHandler : IQueryHandler<CheckBatchSchemaDriftQuery, BatchSchemaDriftResultDto>
{
    private readonly BatchSchemaDriftService _driftService;
    private readonly IApiDesignModule _apiDesignModule;

    public CheckBatchSchemaDriftQueryHandler(BatchSchemaDriftService driftService, IApiDesignModule apiDesignModule)
    {
        _driftService = driftService;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<BatchSchemaDriftResultDto> Handle(CheckBatchSchemaDriftQuery request, CancellationToken cancellationToken)
    {
        // A null lookup result throws NotFoundException with code SPEC_NOT_FOUND, so ComputeAsync
        // is never called for an unknown specification.
        var specId = await _apiDesignModule.GetSpecIdByPublicIdAsync(request.SpecPublicId, cancellationToken)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");
        var result = await _driftService.ComputeAsync(specId, cancellationToken);
        // Only the Result member of the computed value goes back to the caller.
        return result.Result;
    }
}
