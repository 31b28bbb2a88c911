using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetDependencyDiscoveryRuns;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>The project's latest discovery runs, newest first.</summary>
public class GetDependencyDiscoveryRunsQueryHandler(ServiceCatalogDbContext dbContext, ServiceCatalogModule module, IBillingModule billing)
    : IQueryHandler<GetDependencyDiscoveryRunsQuery, IReadOnlyList<DependencyDiscoveryRunDto>>
{
    public async Task<IReadOnlyList<DependencyDiscoveryRunDto>> Handle(GetDependencyDiscoveryRunsQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        var projectId = await module.GetProjectIdAsync(request.OrganizationId, request.ProjectPublicId, cancellationToken);
        // Filters on the organization as well as the project id.
        var runs = await dbContext.DependencyDiscoveryRuns.AsNoTracking()
            .Where(r => r.OrganizationId == request.OrganizationId && r.ProjectId == projectId)
            .OrderByDescending(r => r.Id)
            .Take(Math.Clamp(request.Take, 1, 100))
            .ToListAsync(cancellationToken);
        // Uses the trigger handler's mapping, so a listed run has the same shape as a freshly
        // triggered one.
        return runs.Select(TriggerDependencyDiscoveryCommandHandler.ToDto).ToList();
    }
}
