using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetExternalServices;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>
/// The organization's external services, with no project filter, served only after the Service
/// Catalog feature check.
/// </summary>
public class GetExternalServicesQueryHandler(ServiceCatalogModule module, IBillingModule billing)
    : IQueryHandler<GetExternalServicesQuery, IReadOnlyList<ExternalServiceDto>>
{
    public async Task<IReadOnlyList<ExternalServiceDto>> Handle(GetExternalServicesQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        return await module.GetExternalServicesAsync(request.OrganizationId, cancellationToken);
    }
}
