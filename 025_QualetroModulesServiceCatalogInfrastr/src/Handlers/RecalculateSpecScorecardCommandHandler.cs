using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.RecalculateSpecScorecard;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>
/// Recalculates one spec's scorecard after the feature check and the spec lookup within the
/// organization.
/// </summary>
public class RecalculateSpecScorecardCommandHandler(ServiceCatalogModule module, ScorecardService scorecards, IBillingModule billing)
    : ICommandHandler<RecalculateSpecScorecardCommand>
{
    public async Task Handle(RecalculateSpecScorecardCommand request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        var spec = await module.GetSpecAsync(request.OrganizationId, request.SpecPublicId, cancellationToken);
        await scorecards.RecalculateAsync(request.OrganizationId, spec, cancellationToken);
    }
}
