using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.AnalyzeEndpointImpact;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>The impact of changes to one endpoint of the project on the specs that depend on it.</summary>
public class AnalyzeEndpointImpactQueryHandler(ServiceCatalogModule module, IApiDesignModule apiDesign, IBillingModule billing)
    : IQueryHandler<AnalyzeEndpointImpactQuery, ImpactAnalysisResult>
{
    public async Task<ImpactAnalysisResult> Handle(AnalyzeEndpointImpactQuery request, CancellationToken cancellationToken)
    {
        // The feature check runs before any project or endpoint lookup.
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ImpactAnalysis, cancellationToken);
        var projectId = await module.GetProjectIdAsync(request.OrganizationId, request.ProjectPublicId, cancellationToken);
        // The endpoint must belong to the project. Otherwise this throws NotFound with the same
        // code as a missing spec, so callers can't tell the two cases apart.
        var endpointId = await apiDesign.GetEndpointIdInProjectAsync(request.EndpointPublicId, projectId, cancellationToken)
            ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");
        // An endpoint with no spec entry in the returned map counts as not found.
        var specIds = await apiDesign.GetSpecIdsByEndpointIdsAsync([endpointId], cancellationToken);
        if (!specIds.TryGetValue(endpointId, out var specId))
            throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");
        var changes = request.Changes
            .Select(c => new EndpointChangeDescriptor(endpointId, request.EndpointPublicId, c.ChangeType, c.PropertyPath, c.OldValue, c.NewValue ?? string.Empty))
            .ToList();
        return await module.AnalyzeSpecImpactAsync(request.OrganizationId, specId, changes, cancellationToken);
    }
}
