using Qualetro.Modules.ServiceCatalog.Application.Queries.GetKnownExternalServiceCatalog;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>
/// A fixed list, the same for every caller: no organization and no feature check.
/// </summary>
public class GetKnownExternalServiceCatalogQueryHandler
    : IQueryHandler<GetKnownExternalServiceCatalogQuery, IReadOnlyList<KnownExternalServiceEntryDto>>
{
    public Task<IReadOnlyList<KnownExternalServiceEntryDto>> Handle(GetKnownExternalServiceCatalogQuery request, CancellationToken cancellationToken) =>
        Task.FromResult(KnownExternalServices.All);
}
