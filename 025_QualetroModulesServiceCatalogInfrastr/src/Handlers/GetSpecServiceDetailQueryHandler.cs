using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetSpecServiceDetail;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>
/// Service detail for any spec by its public id, whereas the project detail always takes the
/// project's lowest-SpecId spec.
/// </summary>
public class GetSpecServiceDetailQueryHandler(ServiceCatalogModule module, ScorecardService scorecards, IBillingModule billing)
    : IQueryHandler<GetSpecServiceDetailQuery, ServiceDetailDto>
{
    public async Task<ServiceDetailDto> Handle(GetSpecServiceDetailQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        var spec = await module.GetSpecAsync(request.OrganizationId, request.SpecPublicId, cancellationToken);
        return await scorecards.GetDetailAsync(request.OrganizationId, spec, cancellationToken);
    }
}
