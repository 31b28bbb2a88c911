using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.RecalculateScorecard;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>Recalculates the scorecard of every spec of the project.</summary>
public class RecalculateScorecardCommandHandler(ServiceCatalogModule module, ScorecardService scorecards, IApiDesignModule apiDesign, IBillingModule billing)
    : ICommandHandler<RecalculateScorecardCommand>
{
    public async Task Handle(RecalculateScorecardCommand request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        var projectId = await module.GetProjectIdAsync(request.OrganizationId, request.ProjectPublicId, cancellationToken);
        // The whole organization's mapping is loaded, then filtered to the project in memory.
        var specs = await apiDesign.GetSpecProjectMappingAsync(request.OrganizationId, cancellationToken);
        // Specs are recalculated one at a time; a project without specs changes nothing.
        foreach (var spec in specs.Values.Where(s => s.ProjectId == projectId))
            await scorecards.RecalculateAsync(request.OrganizationId, spec, cancellationToken);
    }
}
