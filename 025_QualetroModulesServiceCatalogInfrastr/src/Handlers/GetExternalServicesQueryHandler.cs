using Qualetro.Modules.ServiceCatalog.Application.Queries.GetExternalServices;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

public class GetExternalServicesQueryHandler(ServiceCatalogModule module)
    : IQueryHandler<GetExternalServicesQuery, IReadOnlyList<ExternalServiceDto>>
{
    public Task<IReadOnlyList<ExternalServiceDto>> Handle(GetExternalServicesQuery request, CancellationToken cancellationToken) =>
        module.GetExternalServicesAsync(request.OrganizationId, cancellationToken);
}
