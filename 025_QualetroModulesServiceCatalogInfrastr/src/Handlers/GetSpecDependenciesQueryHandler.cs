using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetSpecDependencies;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>The dependencies the spec declares, of every status unless one is asked for.</summary>
public class GetSpecDependenciesQueryHandler(ServiceCatalogModule module, IBillingModule billing)
    : IQueryHandler<GetSpecDependenciesQuery, IReadOnlyList<SpecDependencyDto>>
{
    public async Task<IReadOnlyList<SpecDependencyDto>> Handle(GetSpecDependenciesQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        // The spec is resolved within the organization first; its SpecId then filters the
        // dependencies.
        var spec = await module.GetSpecAsync(request.OrganizationId, request.SpecPublicId, cancellationToken);
        // Only dependencies whose source is this spec; a null Status keeps every status, ordered
        // by Id for a stable list.
        var dependencies = await module.Dependencies()
            .Where(d => d.OrganizationId == request.OrganizationId && d.SourceSpecId == spec.SpecId
                && (request.Status == null || d.Status == request.Status))
            .OrderBy(d => d.Id)
            .ToListAsync(cancellationToken);
        return await module.ToDtosAsync(dependencies, cancellationToken);
    }
}
