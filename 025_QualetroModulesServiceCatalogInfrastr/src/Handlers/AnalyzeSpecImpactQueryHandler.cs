using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.AnalyzeSpecImpact;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>The impact of changes to several endpoints of one spec of the project.</summary>
public class AnalyzeSpecImpactQueryHandler(ServiceCatalogModule module, IApiDesignModule apiDesign, IBillingModule billing)
    : IQueryHandler<AnalyzeSpecImpactQuery, ImpactAnalysisResult>
{
    public async Task<ImpactAnalysisResult> Handle(AnalyzeSpecImpactQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ImpactAnalysis, cancellationToken);
        var projectId = await module.GetProjectIdAsync(request.OrganizationId, request.ProjectPublicId, cancellationToken);
        var specId = await apiDesign.GetSpecIdInProjectAsync(request.SpecPublicId, projectId, cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");
        // Public ids are deduplicated first, so the same endpoint listed twice costs one lookup.
        var endpointIds = await apiDesign.GetEndpointIdsInProjectAsync(
            request.EndpointChanges.Select(e => e.EndpointPublicId).Distinct().ToList(), projectId, cancellationToken);
        var changes = new List<EndpointChangeDescriptor>();
        foreach (var endpoint in request.EndpointChanges)
        {
            // Any endpoint not found in the project fails the whole request before any analysis
            // runs.
            if (!endpointIds.TryGetValue(endpoint.EndpointPublicId, out var endpointId))
                throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");
            // Changes are flattened in request order, and a null NewValue becomes an empty string.
            // Empty EndpointChanges passes an empty list on.
            changes.AddRange(endpoint.Changes.Select(c =>
                new EndpointChangeDescriptor(endpointId, endpoint.EndpointPublicId, c.ChangeType, c.PropertyPath, c.OldValue, c.NewValue ?? string.Empty)));
        }
        return await module.AnalyzeSpecImpactAsync(request.OrganizationId, specId, changes, cancellationToken);
    }
}
