using Qualetro.Modules.Security.Application.Queries.GetGuidance;
using Qualetro.Modules.Security.Application.Services;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// One entry from the static library, where an unknown id is NotFound. The lookup is synchronous,
/// so the result is wrapped in a completed task.
/// </summary>
public sealed class GetGuidanceByIdQueryHandler(IGuidanceLibrary guidanceLibrary)
    : IQueryHandler<GetGuidanceByIdQuery, GuidanceEntryDto>
{
    public Task<GuidanceEntryDto> Handle(GetGuidanceByIdQuery request, CancellationToken cancellationToken) =>
        Task.FromResult((guidanceLibrary.GetById(request.GuidanceId) ?? throw new NotFoundException("Guidance", request.GuidanceId)).ToDto());
}

/// <summary>
/// Every library entry in the order All yields, with no paging or filtering.
/// </summary>
public sealed class ListGuidanceQueryHandler(IGuidanceLibrary guidanceLibrary)
    : IQueryHandler<ListGuidanceQuery, IReadOnlyList<GuidanceEntryDto>>
{
    public Task<IReadOnlyList<GuidanceEntryDto>> Handle(ListGuidanceQuery request, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<GuidanceEntryDto>>(guidanceLibrary.All.Select(e => e.ToDto()).ToList());
}
