using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.AnalyzeSchemaImpact;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>
/// The impact of changes to schemas of one spec of the project: a schema may be used by any of its
/// endpoints, so every dependent of the spec is touched.
/// </summary>
public class AnalyzeSchemaImpactQueryHandler(ServiceCatalogModule module, IApiDesignModule apiDesign, IBillingModule billing)
    : IQueryHandler<AnalyzeSchemaImpactQuery, ImpactAnalysisResult>
{
    public async Task<ImpactAnalysisResult> Handle(AnalyzeSchemaImpactQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ImpactAnalysis, cancellationToken);
        var projectId = await module.GetProjectIdAsync(request.OrganizationId, request.ProjectPublicId, cancellationToken);
        var specId = await apiDesign.GetSpecIdInProjectAsync(request.SpecPublicId, projectId, cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");
        var changes = request.SchemaChanges
            .Select(c => new EndpointChangeDescriptor(0, Guid.Empty, c.ChangeType, $"{c.SchemaName}.{c.PropertyPath}", c.OldValue, c.NewValue ?? string.Empty))
            .ToList();
        return await module.AnalyzeSpecImpactAsync(request.OrganizationId, specId, changes, cancellationToken);
    }
}
