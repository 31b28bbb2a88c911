using MediatR;
using Qualetro.Modules.Testing.Application.Queries.CheckBatchSchemaDrift;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Exposes only the drift result. The latest published version number computed by the service is
/// dropped here.
/// </summary>
public class CheckBatchSchemaDriftQueryHandler : IQueryHandler<CheckBatchSchemaDriftQuery, BatchSchemaDriftResultDto>
{
    private readonly BatchSchemaDriftService _driftService;

    public CheckBatchSchemaDriftQueryHandler(BatchSchemaDriftService driftService)
    {
        _driftService = driftService;
    }

    public async Task<BatchSchemaDriftResultDto> Handle(CheckBatchSchemaDriftQuery request, CancellationToken cancellationToken)
    {
        var result = await _driftService.ComputeAsync(request.SpecId, cancellationToken);
        return result.Result;
    }
}
