using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetSpecDependents;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>The Active dependencies of other specs on this one.</summary>
public class GetSpecDependentsQueryHandler(ServiceCatalogModule module, IBillingModule billing)
    : IQueryHandler<GetSpecDependentsQuery, IReadOnlyList<SpecDependencyDto>>
{
    public async Task<IReadOnlyList<SpecDependencyDto>> Handle(GetSpecDependentsQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        var spec = await module.GetSpecAsync(request.OrganizationId, request.SpecPublicId, cancellationToken);
        // This call takes only the spec id; the organization is applied by the spec lookup above.
        return await module.GetSpecDependentsAsync(spec.SpecId, cancellationToken);
    }
}
